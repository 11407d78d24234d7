/*
 * Pipe name that the server and the client must share; a built-in default applies unless it is
 * set.
 */
namespace Garbedor.ServiceGuard.Lib.PipeCommunication
{
    public class PipeSettings
    {
        public string Name { get; set; } = "uQbekny8R8FAZOqJC4Ct";
    }
}
