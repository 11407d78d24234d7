/*
 * Settings that PatternMatch reads: minutes added to UTC now, and the maximum allowed age in
 * minutes.
 */
namespace Garbedor.Infra.Shared
{
    public class DateTimePatternMatch
    {
        public int OffsetUTC { get; set; }
        public int MaxDifference { get; set; }
    }
}
