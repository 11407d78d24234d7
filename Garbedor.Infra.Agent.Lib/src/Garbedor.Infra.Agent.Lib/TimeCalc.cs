using System;
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent.Lib;

public class TimeCalc
{
    /// <summary>
    /// A simple method to round down to the last minute
    /// </summary>
    private static DateTime GetLastRoundedMinute(DateTime now)
    {
        // The result is always marked Utc whatever the input's kind. No conversion happens.
        return new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc);
    }

    /// <summary>
    /// A simple method to round down to the last hour
    /// </summary>
    private static DateTime GetLastRoundedHour(DateTime now)
    {
        return new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
    }

    /// <summary>
    /// Calculates the next sampletime which is as close as possible to the given time's minute
    /// </summary>
    public static DateTime CalculateNextSampleTime(DateTime now, DateTime? previous, int samplePeriod)
    {
        // samplePeriod is in milliseconds and must be positive, or the loop never ends. A previous
        // already at or after now is returned unchanged. With now 10:00:25 and period 10000, the
        // result is 10:00:30.
        var dtNext = previous ?? GetLastRoundedMinute(now);
        while (dtNext < now)
        {
            dtNext = dtNext.Add(TimeSpan.FromMilliseconds(samplePeriod));
        }

        return dtNext;
    }

    public static DateTime CalculateStartSampleTime(DateTime now, DateTime? previous, int samplePeriod, double offset)
    {
        // previous is unused. This starts one period back, shifted by offset seconds. With now
        // 10:00:25, period 60000 and offset 5, it steps from 09:59:30 to 10:00:30.
        var dtNext = now.Subtract(TimeSpan.FromMilliseconds(samplePeriod))
                      .Add(TimeSpan.FromSeconds(offset));
        while (dtNext < now)
        {
            dtNext = dtNext.Add(TimeSpan.FromMilliseconds(samplePeriod));
        }

        return dtNext;
    }

    public static DevicePeriod GetCurrentDevicePeriod(AgentServiceTime serviceTime, int sampleFrequency, int sampleOffset)
    {
       return DevicePeriod.Create(serviceTime.GetCurrentTimeAtService(), sampleFrequency, sampleOffset); 
    }
}
