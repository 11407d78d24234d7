/*
 * Selects the target of an update: Service, ServiceGuard or Custom.
 */
namespace Garbedor.ServiceGuard.Lib.Update
{
    public enum UpdateType
    {
        Service,
        ServiceGuard,
        Custom
    }
}
