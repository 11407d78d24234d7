/*
 * Declares an empty payload class that has no properties.
 */
namespace Garbedor.ServiceGuard.Lib.PipeMessage
{
    public class PipeMessageDataRequireLoadData
    {
    }
}
