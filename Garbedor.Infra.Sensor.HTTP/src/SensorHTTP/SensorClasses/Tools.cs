/*
 * Measures how long a synchronous action runs and returns the elapsed milliseconds as a whole
 * number.
 */
using System;
using System.Diagnostics;

namespace Garbedor.Infra.Sensor.HTTP
{
    public static class Timer
    {
        static public long StopWatch(Action action)
        {
            Stopwatch s = new Stopwatch();
            s.Start();
            // If the action throws, the exception propagates and no time is returned.
            action.Invoke();
            s.Stop();
            return s.ElapsedMilliseconds;
        }
    }
}
