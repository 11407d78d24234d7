/*
 * Lists the kinds of value a sensor reading can carry, each with an explicit number so its integer
 * form stays fixed.
 */
namespace Garbedor.Infra.Shared
{
    public enum DataFeedDefType
    {
        Integer = 0,
        Double = 1,
        Short = 2,
        Long = 3,
        Float = 4,
        Decimal = 5,
        String = 6,
        TimeSpan = 7,
        ULong = 8,
        UInteger = 9,
        UShort = 10,
        Byte = 11
    }
}
