// Part of the System.Management stand-in (see Management.cs): the WMI data file and the WQL the callers send.
// The file (named by GARBEDOR_WMI_DATA, read at every query) maps namespace -> class -> declared properties and instances:
//   { "root\\cimv2": { "Win32_LogicalDisk": { "Properties": { "Name": "String", "FreeSpace": "UInt64" },
//                                             "Instances": [ { "Name": "C:", "FreeSpace": 1000 } ] } } }
// A query is SELECT * | p1, p2, ... FROM Class [WHERE condition], the condition made of =, <>, !=, <, >, <=, >=,
// [NOT] LIKE ('%', '_'), IS [NOT] NULL, AND, OR, NOT and parentheses over properties, 'strings', numbers, TRUE, FALSE.
// Names, keywords and string comparisons ignore case, as in WMI. The properties come in the SELECT's order
// (the class's declared order for *). A namespace or class the file lacks, or a query it can't read, gives the
// ManagementException WMI gives (InvalidNamespace, InvalidClass, InvalidQuery).
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal static class Wql
    {
        public const string DataVariable = "GARBEDOR_WMI_DATA";

        private static readonly StringComparer IgnoreCase = StringComparer.OrdinalIgnoreCase;

        public static List<ManagementObject> Run(string wmiNamespace, string query)
        {
            var parser = new Parser(query);
            var (selected, className, condition) = parser.ParseQuery();

            JsonElement classes = Find(Load(), wmiNamespace, ManagementStatus.InvalidNamespace, "Invalid namespace");
            JsonElement cls = Find(classes, className, ManagementStatus.InvalidClass, "Invalid class");

            // declared properties: name (as the class spells it) -> CIM type
            var declared = new List<(string Name, CimType Type)>();
            if (cls.TryGetProperty("Properties", out var properties))
            {
                foreach (var p in properties.EnumerateObject())
                {
                    declared.Add((p.Name, Enum.Parse<CimType>(p.Value.GetString(), true)));
                }
            }
            (string Name, CimType Type) Declared(string name) =>
                declared.FirstOrDefault(d => IgnoreCase.Equals(d.Name, name)) is var d && d.Name != null
                    ? d : throw new ManagementException(ManagementStatus.InvalidQuery, $"Invalid query: {className} has no property {name}");

            var columns = selected == null ? declared : selected.Select(Declared).ToList();
            condition?.Check(Declared);

            var result = new List<ManagementObject>();
            if (cls.TryGetProperty("Instances", out var instances))
            {
                foreach (var instance in instances.EnumerateArray())
                {
                    object Value(string name)
                    {
                        var d = Declared(name);
                        var element = instance.EnumerateObject().FirstOrDefault(p => IgnoreCase.Equals(p.Name, d.Name));
                        return element.Value.ValueKind is JsonValueKind.Undefined or JsonValueKind.Null ? null : Convert(element.Value, d.Type);
                    }
                    if (condition == null || condition.IsTrue(Value))
                    {
                        result.Add(new ManagementObject(columns.Select(c => new PropertyData(c.Name, c.Type, Value(c.Name))).ToList()));
                    }
                }
            }
            return result;
        }

        private static JsonElement Load()
        {
            // Unlike WMI, which answers from the live system, every query here rereads the JSON
            // file named by the variable, so a change to the file shows up in the next query.
            string path = Environment.GetEnvironmentVariable(DataVariable);
            if (string.IsNullOrEmpty(path))
            {
                throw new PlatformNotSupportedException($"WMI stand-in: set {DataVariable} to the WMI data file (see stubs/Management/example-data.json).");
            }
            using var document = JsonDocument.Parse(File.ReadAllText(path));
            return document.RootElement.Clone();
        }

        private static JsonElement Find(JsonElement parent, string name, ManagementStatus status, string message)
        {
            foreach (var p in parent.EnumerateObject())
            {
                if (IgnoreCase.Equals(p.Name.Trim('\\'), name))
                {
                    return p.Value;
                }
            }
            throw new ManagementException(status, $"{message} {name}");
        }

        private static object Convert(JsonElement value, CimType type)
        {
            switch (type)
            {
                case CimType.String: return value.ValueKind == JsonValueKind.String ? value.GetString() : value.GetRawText();
                case CimType.Boolean: return value.GetBoolean();
                case CimType.UInt8: return value.GetByte();
                case CimType.SInt16: return value.GetInt16();
                case CimType.UInt16: return value.GetUInt16();
                case CimType.SInt32: return value.GetInt32();
                case CimType.UInt32: return value.GetUInt32();
                case CimType.SInt64: return value.GetInt64();
                case CimType.UInt64: return value.GetUInt64();
                case CimType.Real32: return value.GetSingle();
                case CimType.Real64: return value.GetDouble();
                // DateTime, Reference, Char16, Object and any other CIM type not listed above
                // throw NotSupportedException in this stub, while WMI returns values of those
                // types.
                default: throw new NotSupportedException("CIM type " + type);
            }
        }

        /// <summary>A WHERE condition: a tree of AND/OR/NOT over comparisons.</summary>
        private abstract class Condition
        {
            public abstract bool IsTrue(Func<string, object> value);
            public abstract void Check(Func<string, (string, CimType)> declared);
        }

        private sealed class Logical(string op, Condition left, Condition right) : Condition
        {
            public override bool IsTrue(Func<string, object> value) => op switch
            {
                "AND" => left.IsTrue(value) && right.IsTrue(value),
                "OR" => left.IsTrue(value) || right.IsTrue(value),
                _ => !left.IsTrue(value)
            };

            public override void Check(Func<string, (string, CimType)> declared)
            {
                left.Check(declared);
                right?.Check(declared);
            }
        }

        /// <summary>An operand is a property (Name set) or a literal (Literal set, null for NULL).</summary>
        private sealed record Operand(string Name, object Literal)
        {
            public object Get(Func<string, object> value) => Name != null ? value(Name) : Literal;
        }

        private sealed class Comparison(Operand left, string op, Operand right) : Condition
        {
            public override bool IsTrue(Func<string, object> value)
            {
                object a = left.Get(value), b = right.Get(value);
                switch (op)
                {
                    case "IS": return a == null;
                    case "IS NOT": return a != null;
                }
                if (a == null || b == null)
                {
                    return false;
                }
                if (op is "LIKE" or "NOT LIKE")
                {
                    // LIKE here knows only '%' and '_', and Regex.Escape makes a '[' in the
                    // pattern match itself, unlike WQL, whose LIKE also reads bracketed character
                    // sets such as [a-f] and [^a-f].
                    string pattern = "^" + Regex.Escape(b.ToString()).Replace("%", ".*").Replace("_", ".") + "$";
                    return Regex.IsMatch(Text(a), pattern, RegexOptions.IgnoreCase | RegexOptions.Singleline) == (op == "LIKE");
                }
                int order = a is string || b is string
                    ? IgnoreCase.Compare(Text(a), Text(b))
                    : decimal.Compare(System.Convert.ToDecimal(a, CultureInfo.InvariantCulture), System.Convert.ToDecimal(b, CultureInfo.InvariantCulture));
                return op switch
                {
                    "=" => order == 0,
                    "<>" or "!=" => order != 0,
                    "<" => order < 0,
                    ">" => order > 0,
                    "<=" => order <= 0,
                    _ => order >= 0
                };
            }

            private static string Text(object v) => v is bool flag ? (flag ? "TRUE" : "FALSE") : System.Convert.ToString(v, CultureInfo.InvariantCulture);

            public override void Check(Func<string, (string, CimType)> declared)
            {
                if (left.Name != null) declared(left.Name);
                if (right.Name != null) declared(right.Name);
            }
        }

        private sealed class Parser
        {
            private static readonly Regex TokenPattern = new(@"\s*(?:(?<s>'(?:[^']|'')*'|""[^""]*"")|(?<n>-?\d+(?:\.\d+)?)|(?<o><>|!=|<=|>=|[=<>,*()])|(?<w>[A-Za-z_][\w.]*))", RegexOptions.Compiled);
            private readonly List<string> _tokens = new();
            private readonly string _query;
            private int _position;

            public Parser(string query)
            {
                _query = query ?? string.Empty;
                int at = 0;
                while (at < _query.Length && !string.IsNullOrWhiteSpace(_query.Substring(at)))
                {
                    var match = TokenPattern.Match(_query, at);
                    if (!match.Success || match.Index != at)
                    {
                        throw Invalid();
                    }
                    _tokens.Add(match.Value.Trim());
                    at += match.Length;
                }
            }

            private ManagementException Invalid() => new(ManagementStatus.InvalidQuery, "Invalid query: " + _query);

            private string Peek => _position < _tokens.Count ? _tokens[_position] : null;

            private bool Accept(string token)
            {
                if (Peek != null && IgnoreCase.Equals(Peek, token))
                {
                    _position++;
                    return true;
                }
                return false;
            }

            private void Expect(string token)
            {
                if (!Accept(token)) throw Invalid();
            }

            private string Name()
            {
                string token = Peek;
                if (token == null || !(char.IsLetter(token[0]) || token[0] == '_')) throw Invalid();
                _position++;
                return token;
            }

            public (List<string> Selected, string ClassName, Condition Condition) ParseQuery()
            {
                Expect("SELECT");
                List<string> selected = null;
                if (!Accept("*"))
                {
                    selected = new List<string> { Name() };
                    while (Accept(",")) selected.Add(Name());
                }
                Expect("FROM");
                string className = Name();
                Condition condition = Accept("WHERE") ? Or() : null;
                if (Peek != null) throw Invalid();
                return (selected, className, condition);
            }

            private Condition Or()
            {
                var left = And();
                while (Accept("OR")) left = new Logical("OR", left, And());
                return left;
            }

            private Condition And()
            {
                var left = Not();
                while (Accept("AND")) left = new Logical("AND", left, Not());
                return left;
            }

            private Condition Not()
            {
                if (Accept("NOT")) return new Logical("NOT", Not(), null);
                if (Accept("("))
                {
                    var inner = Or();
                    Expect(")");
                    return inner;
                }
                var left = Operand();
                if (Accept("IS"))
                {
                    string op = Accept("NOT") ? "IS NOT" : "IS";
                    Expect("NULL");
                    return new Comparison(left, op, new Operand(null, null));
                }
                if (Accept("NOT"))
                {
                    Expect("LIKE");
                    return new Comparison(left, "NOT LIKE", Operand());
                }
                if (Accept("LIKE")) return new Comparison(left, "LIKE", Operand());
                string comparison = Peek;
                if (comparison is not ("=" or "<>" or "!=" or "<" or ">" or "<=" or ">=")) throw Invalid();
                _position++;
                return new Comparison(left, comparison, Operand());
            }

            private Operand Operand()
            {
                string token = Peek ?? throw Invalid();
                _position++;
                if (token[0] == '\'') return new Operand(null, token.Substring(1, token.Length - 2).Replace("''", "'"));
                if (token[0] == '"') return new Operand(null, token.Substring(1, token.Length - 2));
                if (char.IsDigit(token[0]) || token[0] == '-') return new Operand(null, decimal.Parse(token, CultureInfo.InvariantCulture));
                if (IgnoreCase.Equals(token, "TRUE")) return new Operand(null, true);
                if (IgnoreCase.Equals(token, "FALSE")) return new Operand(null, false);
                if (IgnoreCase.Equals(token, "NULL")) return new Operand(null, null);
                if (char.IsLetter(token[0]) || token[0] == '_') return new Operand(token, null);
                throw Invalid();
            }
        }
    }
}
