/*
 * Fills a min, average and max holder from a sequence of int or float samples. A null or empty
 * sequence yields zeros everywhere; otherwise {2, 4, 9} gives Min 2, Avg 5, Max 9. The sequence is
 * enumerated once per aggregate plus once for the count.
 */
using System.Collections.Generic;
using System.Linq;

namespace Garbedor.Infra.SensorHelper
{
  public static class IMinMaxAverageExtensions
  {
    public static void SetResults(this IMinMaxAverageInt results, IEnumerable<int> samples)
    {
      if (samples == null || samples.Count() == 0)
      {
        results.Min = 0;
        results.Avg = 0;
        results.Max = 0;
        return;
      }

      results.Min = samples.Min();
      results.Avg = samples.Average();
      results.Max = samples.Max();
    }

    public static void SetResults(this IMinMaxAverageFloat results, IEnumerable<float> samples)
    {
      if (samples == null || samples.Count() == 0)
      {
        results.Min = 0f;
        results.Avg = 0f;
        results.Max = 0f;
        return;
      }

      results.Min = samples.Min();
      results.Avg = samples.Average();
      results.Max = samples.Max();
    }
  }
}
