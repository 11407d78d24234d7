/*
 * Exposes a user name and password pair, both readable and writable.
 */
namespace Garbedor.Infra.Shared.Messaging
{
    public interface IHasCredentials
    {
        string UserName { get; set; }

        string Password { get; set; }
    }
}
