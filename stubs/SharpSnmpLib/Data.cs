// Stand-in for the data types of Lextm.SharpSnmpLib (SharpSnmpLib 12, not served by any registry here), written from
// its callers in Garbedor.Infra.Sensor.SNMP (SnmpLib.cs): object identifiers, octet strings, integers and variable bindings, each
// printed as those callers read them (numbers in decimal, octet strings as text, time ticks as a time span).
using System;
using System.Linq;
using System.Text;

namespace Lextm.SharpSnmpLib
{
    /// <summary>SNMP protocol version; the number is the one sent in a message.</summary>
    public enum VersionCode
    {
        V1 = 0,
        V2 = 1,
        V3 = 3
    }

    /// <summary>A value in a variable binding; ToString() prints it.</summary>
    public interface ISnmpData
    {
    }

    /// <summary>An object identifier, "1.3.6.1.2.1.1.3.0" (a leading dot and surrounding blanks are accepted).</summary>
    public sealed class ObjectIdentifier : ISnmpData
    {
        internal uint[] Arcs { get; }

        public ObjectIdentifier(string text)
        {
            string trimmed = text.Trim().TrimStart('.');
            Arcs = trimmed.Split('.').Select(uint.Parse).ToArray();
            if (Arcs.Length < 2 || Arcs[0] > 2 || (Arcs[0] < 2 && Arcs[1] >= 40))
            {
                throw new ArgumentException(string.Format("Invalid object identifier '{0}'.", text));
            }
        }

        internal ObjectIdentifier(uint[] arcs)
        {
            Arcs = arcs;
        }

        /// <summary>True when this identifier lies below (not at) root.</summary>
        internal bool IsBelow(ObjectIdentifier root)
        {
            return Arcs.Length > root.Arcs.Length && Arcs.Take(root.Arcs.Length).SequenceEqual(root.Arcs);
        }

        public override string ToString()
        {
            return string.Join(".", Arcs);
        }
    }

    /// <summary>An octet string; text is sent and printed as UTF-8.</summary>
    public sealed class OctetString : ISnmpData
    {
        public static readonly OctetString Empty = new OctetString(string.Empty);

        internal byte[] Raw { get; }

        public OctetString(string text)
        {
            Raw = Encoding.UTF8.GetBytes(text);
        }

        internal OctetString(byte[] raw)
        {
            Raw = raw;
        }

        public override string ToString()
        {
            return Encoding.UTF8.GetString(Raw);
        }
    }

    /// <summary>A signed 32-bit INTEGER.</summary>
    public sealed class Integer32 : ISnmpData
    {
        private readonly int _value;

        internal Integer32(int value)
        {
            _value = value;
        }

        public int ToInt32()
        {
            return _value;
        }

        public override string ToString()
        {
            return _value.ToString();
        }
    }

    /// <summary>The other values an agent answers with (already printed): unsigned numbers, time ticks, addresses, exceptions.</summary>
    internal sealed class PrintedValue : ISnmpData
    {
        private readonly string _text;

        internal PrintedValue(byte tag, byte[] content)
        {
            _text = tag switch
            {
                Ber.IpAddress => string.Join(".", content),
                Ber.Counter32 or Ber.Gauge32 or Ber.Counter64 => Ber.ToUnsigned(content).ToString(),
                Ber.TimeTicks => new TimeSpan((long)Ber.ToUnsigned(content) * 100000L).ToString(), // 1 tick = 1/100 s
                Ber.Null => "Null",
                Ber.NoSuchObject => "NoSuchObject",
                Ber.NoSuchInstance => "NoSuchInstance",
                Ber.EndOfMibView => "EndOfMibView",
                _ => Convert.ToHexString(content) // Opaque and anything else: its bytes
            };
            Tag = tag;
        }

        internal byte Tag { get; }

        public override string ToString()
        {
            return _text;
        }
    }

    /// <summary>A variable binding: an object identifier and its value (null in a request).</summary>
    public sealed class Variable
    {
        public Variable(ObjectIdentifier id, ISnmpData data)
        {
            Id = id;
            Data = data;
        }

        public ObjectIdentifier Id { get; }

        public ISnmpData Data { get; }
    }
}
