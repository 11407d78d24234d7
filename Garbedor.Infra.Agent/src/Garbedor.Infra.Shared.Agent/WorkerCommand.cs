/*
 * Commands for the worker; no_command marks an empty queue slot.
 */
namespace Garbedor.Infra.Agent
{
    enum WorkerCommand
    {
        start,
        stop,
        pause,
        quit,
        no_command
    }
}
