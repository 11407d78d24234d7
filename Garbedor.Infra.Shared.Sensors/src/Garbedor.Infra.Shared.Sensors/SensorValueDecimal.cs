/*
 * Decimal sensor value with a public constructor; it prints with the invariant culture so the
 * separator is always '.', keeps the stored scale (1.0m prints "1.0"), is singular whenever it
 * equals 1 (1.0m included) and is always countable.
 */
using System.Globalization;

namespace Garbedor.Infra.Shared
{
    /// <summary>
    /// Decimal value that knows how to display itself.
    /// </summary>
    public class SensorValueDecimal : SensorValue<decimal>
    {
        public SensorValueDecimal(decimal value)
        {
            _value = value;
        }

        public override string ToString()
        {
            return _value.ToString(CultureInfo.InvariantCulture);
        }

        public override DataFeedDefType Type
        {
            get { return DataFeedDefType.Decimal; }
        }

        public override bool IsSingular
        {
            get { return _value == 1; }
        }

        public override bool IsCountable
        {
            get { return true; }
        }
    }
}
