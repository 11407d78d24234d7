/*
 * Min, max and average aggregates. The int variant keeps its average as a double so that
 * fractional means are not truncated.
 */
namespace Garbedor.Infra.SensorHelper
{
    public interface IMinMaxAverageFloat
    {
        float Min { get; set; }
        float Max { get; set; }
        float Avg { get; set; }
    }

    public interface IMinMaxAverageInt
    {
        int Min { get; set; }
        int Max { get; set; }
        double Avg { get; set; }
    }
}
