/*
 * Names the time units a rate can use, plus none for no unit.
 */
namespace Garbedor.Infra.Shared
{
    /// <summary>
    /// https://docs.microsoft.com/en-us/dotnet/api/system.datetime.tostring
    /// </summary>
    public enum RateUnitEnum
    {
        /// <summary>
        /// Ordered from shortest to longest unit; none is value 0 and the default.
        /// </summary>
        none, millisecond, second, minute, hour, day, month, year
    }
}
