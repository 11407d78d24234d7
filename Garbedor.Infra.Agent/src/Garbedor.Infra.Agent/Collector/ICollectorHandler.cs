/*
 * Contract of a collector handler: start, an asynchronous stop flagged as a restart or not,
 * running state, settings, and error-count and account-invalidation flags.
 */
using System.Threading.Tasks;

namespace Garbedor.Infra.Agent.Collector
{
    public interface ICollectorHandler
    {
        void ResetErrorCount();
        void SetInvalidateAccountFlag(bool flag);
        CollectorSettings GetSettings();
        bool Start();
        Task<bool> Stop(bool isRestart);
        bool IsRunning();
    }
}
