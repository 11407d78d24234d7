/*
 * Round-trips objects through JSON with DataContractJsonSerializer in UTF-8, and checks them with
 * DataAnnotations validation.
 */
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;
using System.IO;
using System.Runtime.Serialization.Json;
using System.Text;

namespace Garbedor.Infra.SensorHelper
{
  public static class ObjectExtensions
  {
    public static string ToJson(this object o)
    {
      // The serializer is built for the runtime type, so a derived object writes its own data
      // members rather than those of the declared type.
      var serializer = new DataContractJsonSerializer(o.GetType());
      using (var stream = new MemoryStream())
      {
        serializer.WriteObject(stream, o);
        return Encoding.UTF8.GetString(stream.ToArray());
      }
    }

    public static T FromJson<T>(this string json)
    {
      using (var stream = new MemoryStream(Encoding.UTF8.GetBytes(json)))
      {
        var serializer = new DataContractJsonSerializer(typeof(T));
        var result = (T)serializer.ReadObject(stream);
        stream.Close();
        return result;
      }
    }

    public static bool Validate(this object o)
    {
      List<ValidationResult> results;
      return Validate(o, out results);
    }

    public static bool Validate(this object o, out List<ValidationResult> validationResults)
    {
      var context = new ValidationContext(o);
      validationResults = new List<ValidationResult>();
      // Passing true checks every property attribute, not only Required ones; the parameterless
      // Validate overload discards these results.
      return Validator.TryValidateObject(o, context, validationResults, true);
    }
  }
}
