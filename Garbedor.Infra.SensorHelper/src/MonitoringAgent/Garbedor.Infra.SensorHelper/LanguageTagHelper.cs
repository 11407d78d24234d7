/*
 * Renders sensor values and dates as parenthesised tags such as (#SV,...) and (#DT,...), in which
 * every field passes through CreateLiteralTag.
 */
using Garbedor.Infra.Shared;
using System;

namespace Garbedor.Infra.SensorHelper
{
  public class LanguageTagHelper
  {
    public static string CreateSensorValueTag(SensorValue value, string format, string unitOfMeasurement)
    {
      return CreateSensorValueTag(value, format, unitOfMeasurement, RateUnitEnum.none, 0, false);
    }

    public static string CreateSensorValueTag(SensorValue value, string formatString, string unitOfMeasurement, RateUnitEnum rateUnit, int unitAdjustmentFactor, bool useSpace)
    {
      // A value with HasValue false renders as the quoted literal "-" and every other argument is
      // ignored; otherwise seven quoted fields follow #SV in fixed order.
      if (value.HasValue)
      {
        return string.Format("(#SV,{0},{1},{2},{3},{4},{5},{6})",
              CreateLiteralTag(value), CreateLiteralTag(value.Type), CreateLiteralTag(formatString),
              CreateLiteralTag(unitOfMeasurement), CreateLiteralTag(rateUnit), CreateLiteralTag(unitAdjustmentFactor), CreateLiteralTag(useSpace ? "true" : "false"));
      }

      return CreateLiteralTag("-");
    }

    public static string CreateTimestampTag(DateTime dateTime)
    {
      // Gives 14 digits down to the second; CreateDateTimeTag stops at minutes with 12 digits and
      // CreateDateTag at the day with 8.
      return CreateDateFormatTag(dateTime, "yyyyMMddHHmmss");
    }

    public static string CreateDateTimeTag(DateTime dateTime)
    {
      return CreateDateFormatTag(dateTime, "yyyyMMddHHmm");
    }

    public static string CreateDateTag(DateTime dateTime)
    {
      return CreateDateFormatTag(dateTime, "yyyyMMdd");
    }

    private static string CreateDateFormatTag(DateTime dateTime, string format)
    {
      return string.Format("(#DT,{0})", CreateLiteralTag(dateTime.ToString(format)));
    }

    public static string CreateLiteralTag(object value)
    {
      if (value == null)
      {
        return string.Format("\"\"");
      }
      // Embedded quotes are doubled, so a"b becomes "a""b", and null becomes "", an empty quoted
      // pair.
      return string.Format("\"{0}\"", value.ToString().Replace("\"", "\"\""));
    }
  }
}
