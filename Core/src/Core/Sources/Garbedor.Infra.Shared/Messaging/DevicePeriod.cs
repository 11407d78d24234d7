/*
 * Identifies one sampling slot inside a UTC hour. Year, Month, Day and Hour fix the hour, and slot
 * Period starts Offset + Length * Period seconds after it and lasts Length seconds. Create finds
 * the slot holding a moment by stepping Next from slot 0. Next and Previous move one slot and roll
 * into the adjacent hour, and GetStoragePeriod maps a moment to a sub-interval of the slot.
 */
using System;
using System.Runtime.Serialization;

namespace Garbedor.Infra.Shared.Messaging
{
  [DataContract]
  public class DevicePeriod
  {
    [DataMember(Name = "Y")]
    public short Year { get; set; }

    [DataMember(Name = "M")]
    public byte Month { get; set; }

    [DataMember(Name = "D")]
    public byte Day { get; set; }

    [DataMember(Name = "H")]
    public byte Hour { get; set; }

    [DataMember(Name = "P")]
    public short Period { get; set; }

    [DataMember(Name = "L")]
    public short Length { get; set; }

    [DataMember(Name = "O")]
    public short Offset { get; set; }


    public override string ToString()
    {
      return string.Format("{0} {1} L={2} O={3} P={4}", new DateTime(Year, Month, Day).ToShortDateString(), string.Format("{0}:00", Hour), Length, Offset, Period);
    }

    public DateTime GetStartTimeUtc()
    {
      // For example, Length 300, Offset 10 and Period 2 start at hh:10:10, and GetEndTimeUtc gives
      // hh:15:10.
      return new DateTime(Year, Month, Day, Hour, 0, 0, DateTimeKind.Utc).AddSeconds(Offset + (Length * Period));
    }

    public DateTime GetEndTimeUtc()
    {
      return new DateTime(Year, Month, Day, Hour, 0, 0, DateTimeKind.Utc).AddSeconds(Offset + (Length * (Period + 1)));
    }

    public DevicePeriod Next
    {
      get
      {
        var next = GetEndTimeUtc();

        // When the end time falls in another hour the slot number restarts at 0. For example,
        // Length 900, Offset 0 and Period 3 end exactly at the next hour, so Next is Period 0 of
        // that hour.
        var newHour = (next.Hour != Hour);

        var result = new DevicePeriod()
        {
          Year = (short)next.Year,
          Month = (byte)next.Month,
          Day = (byte)next.Day,
          Hour = (byte)next.Hour,
          Length = Length,
          Offset = Offset,
          Period = newHour ? (short)0 : (short)(Period + 1),
        };

        return result;
      }
    }

    public DevicePeriod Previous
    {
      get
      {
        short period = Period;
        byte hour = Hour;
        DateTime day = new DateTime(Year, Month, Day);
        if (period > 0)
        {
          period--;
        }
        else
        {
          // Going below 0 takes the last slot of the previous hour, 3600 / Length - 1, which is 11
          // for Length 300. Hour 0 wraps to 23 of the day before.
          period = (short)((3600 / Length) - 1);
          if (hour > 0)
          {
            hour--;
          }
          else
          {
            hour = 23;
            day = day.AddDays(-1);
          }
        }

        return new DevicePeriod()
        {
          Year = (short)day.Year,
          Month = (byte)day.Month,
          Day = (byte)day.Day,
          Hour = hour,
          Period = period,
          Length = Length,
          Offset = Offset,
        };
      }
    }

    public static DevicePeriod Create(DateTime dateTime, int sampleFrequency, int sampleOffset)
    {
      var result = new DevicePeriod()
      {
        Year = (short)dateTime.Year,
        Month = (byte)dateTime.Month,
        Day = (byte)dateTime.Day,
        Hour = (byte)dateTime.Hour,
        Period = 0,
        Length = (short)sampleFrequency,
        Offset = (short)sampleOffset
      };
      // Steps forward until a slot ends after dateTime. For example, 10:07:30 with Length 300 and
      // Offset 0 skips slot 0, which ends at 10:05, and returns slot 1.
      while (result.GetEndTimeUtc() <= dateTime)
      {
        result = result.Next;
      }

      return result;
    }


    /// <summary>
    /// Counts whole storageFrequency intervals since the slot start, clamped to 0 before the start
    /// and to the last interval after it. For example, with Length 300 and storageFrequency 60, 130
    /// s in gives 2 and 400 s in gives 4. A storageFrequency of 0 means one interval covering the
    /// whole slot, so the result is always 0.
    /// </summary>
    public int GetStoragePeriod(int storageFrequency, DateTime nowUtc)
    {
      if (storageFrequency == 0)
        storageFrequency = this.Length;

      var secondsToReachStorageFrequency = (int)nowUtc.Subtract(GetStartTimeUtc()).TotalSeconds;
      if (secondsToReachStorageFrequency < 0)
        secondsToReachStorageFrequency = 0;

      var result = secondsToReachStorageFrequency / storageFrequency;

      //Make 'sure' that you never return result values higher than the total amount of periods.
      if (result >= this.Length / storageFrequency)
        result = (this.Length / storageFrequency) - 1;

      return result;
    }
  }
}
