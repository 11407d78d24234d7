/*
 * JSON conversion for the messaging types: Json.NET is the active path, and
 * DataContractJsonSerializer versions are kept alongside it. Value types bypass the serializer,
 * since ToJson writes their ToString text in quotes and FromJson strips the quotes and calls the
 * type's Parse(string). A value type therefore round-trips only if its Parse accepts its own
 * ToString output. Deserialization errors are rethrown as JsonException carrying the text that
 * failed.
 */
using System;
using System.Text;
using System.Runtime.Serialization.Json;
using System.IO;
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Garbedor.Shared.Messaging
{
  public class JsonEngine
  {
    public static string ToJson(object o)
    {
      return ToJsonJsonNet(o);
    }

    #region Serialization using Microsoft DataContract and Json library - can throw exceptions due to bugs
    public static string ToJsonDotNet(object o)
    {
      if (o == null)
        return string.Empty;

      var type = o.GetType();
      // Unlike ToJsonJsonNet, this returns value types without quotes.
      if (!type.IsClass)
        return o.ToString();

      var ser = new DataContractJsonSerializer(type);
      using (var stream = new MemoryStream())
      {
        ser.WriteObject(stream, o);
        return UTF8Encoding.UTF8.GetString(stream.ToArray());
      }
    }
    #endregion

    #region Serialization using Json.Net library
    public static string ToJsonJsonNet(object o)
    {
      if (o == null)
        return string.Empty;

      // Structs and enums take this branch, so 42 becomes "42" with quotes and an enum becomes its
      // name in quotes. Strings are classes and go through Json.NET, which escapes them.
      if (!o.GetType().IsClass)
        return string.Format("\"{0}\"", o.ToString());

      var settings = GetJsonSerializerSettings();
      return JsonConvert.SerializeObject(o, settings);
    }
    #endregion

    public static T FromJson<T>(string json)
    {
      return (T)FromJson(json, typeof(T));
    }

    public static object FromJson(string json, Type type)
    {
      try
      {
        return FromJsonJsonNet(json, type);
      }
      catch (Exception err)
      {
        throw new JsonException(json, err);
      }
    }

    #region Deserialization using Microsoft DataContract and Json library - can throw exceptions due to bugs
    public static object FromJsonDotNet(string json, Type type)
    {
      if (string.IsNullOrEmpty(json))
        return null;

      //A non-complex is treated differently
      if (!type.IsClass)
      {
        if (json.StartsWith("\"") && json.EndsWith("\"") && (json.Length >= 2))
          json = json.Substring(1, json.Length - 2);

        var method = type.GetMethod("Parse");
        return method.Invoke(null, new object[] { json });
      }

      using (var stream = new MemoryStream(UTF8Encoding.UTF8.GetBytes(json)))
      {
        var ser = new DataContractJsonSerializer(type);
        var result = ser.ReadObject(stream);
        stream.Close();
        return result;
      }
    }
    #endregion

    #region Deserialization using Json.Net library
    public static object FromJsonJsonNet(string json, Type type)
    {
      if (string.IsNullOrEmpty(json))
        return null;

      //A non-complex type is treated differently
      if (type.IsValueType)
      {
        // Removes one pair of enclosing quotes, as ToJsonJsonNet wrote them.
        if (json.StartsWith("\"") && json.EndsWith("\"") && (json.Length >= 2))
          json = json.Substring(1, json.Length - 2);

        // Nullable<T> is unwrapped, so int? parses through int.Parse and enums through Enum.Parse.
        // A value type with no public static Parse(string) leaves method null, the Invoke call
        // throws, and FromJson wraps that error in JsonException.
        var target = Nullable.GetUnderlyingType(type) ?? type;
        if (target.IsEnum)
          return Enum.Parse(target, json);

        var method = target.GetMethod("Parse", new[] { typeof(string) });
        return method.Invoke(null, new object[] { json });
      }

      var settings = GetJsonSerializerSettings();
      return JsonConvert.DeserializeObject(json, type, settings);
    }

    private static JsonSerializerSettings GetJsonSerializerSettings()
    {
      // Builds new settings on each call. Null properties are left out of the output, JSON members
      // with no matching property are ignored instead of failing, and enums are read and written
      // as names.
      return new JsonSerializerSettings
      {
        NullValueHandling = NullValueHandling.Ignore,
        MissingMemberHandling = MissingMemberHandling.Ignore,
        Converters = { new StringEnumConverter() }
      };
    }

    #endregion

    /// <summary>
    /// Falls back to a new instance when json is empty or deserializes to null, which requires type
    /// to have a parameterless constructor.
    /// </summary>
    public static object FromJsonOrDefault(string json, Type type)
    {
      var result = FromJson(json, type);
      if (result == null)
        result = Activator.CreateInstance(type);

      return result;
    }

    public static T FromJsonOrDefault<T>(string json) where T: new()
    {
      var result = (T)FromJson(json, typeof(T));
      if (result == null)
        result = new T();

      return result;
    }
  }

  public class JsonException : ApplicationException
  {
    public string Json { get; private set; }
    public JsonException(string json, Exception exception) : base("JSON exception", exception)
    {
      this.Json = json;
      // Storing the text in Data too lets ExceptionDetails.Create carry it along.
      this.Data.Add("Json", json);
    }
  }
}
