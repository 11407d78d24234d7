/*
 * Computes sample times. CalculateNextSampleTime starts from the previous sample, or from the
 * current minute truncated, and adds the period in milliseconds until the result is not earlier
 * than now. For example, at 10:00:25 with no previous value and a 15000 ms period, it goes
 * 10:00:00, then 10:00:15, then 10:00:30.
 */
using System;
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent
{
    internal class TimeCalc
    {
        private static DateTime GetLastRoundedMinute(DateTime now)
        {
            // Truncates seconds and below. The result is marked Utc whatever the Kind of now.
            return new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0, DateTimeKind.Utc);
        }

        private static DateTime GetLastRoundedHour(DateTime now)
        {
            return new DateTime(now.Year, now.Month, now.Day, now.Hour, 0, 0, DateTimeKind.Utc);
        }

        internal static DateTime CalculateNextSampleTime(DateTime now, DateTime? previous, Int32 samplePeriod)
        {
            DateTime result;
            if (previous.HasValue)
            {
                result = previous.Value;
            }
            else
            {
                result = GetLastRoundedMinute(now);
            }

            // A result equal to now is returned as is. samplePeriod must be positive, or the loop
            // never advances.
            while (result < now)
            {
                result = result.Add(TimeSpan.FromMilliseconds(samplePeriod));
            }

            return result;
        }

        internal static DevicePeriod GetCurrentDevicePeriod(AgentServiceTime serviceTime, Int32 sampleFrequency, Int32 sampleOffset)
        {
            return DevicePeriod.Create(serviceTime.GetCurrentTimeAtService(), sampleFrequency, sampleOffset);
        }
    }
}
