/*
 * Named result value operations, numbered 0 to 3.
 */
namespace Garbedor.Infra.SensorHelper
{
    public enum ResultValueOperationEnum
    {
        Simple = 0,
        Percentage = 1,
        Rate = 2,
        Enumeration = 3
    }
}
