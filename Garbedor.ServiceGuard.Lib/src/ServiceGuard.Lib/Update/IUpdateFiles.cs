/*
 * Declares the steps for applying an update: SetUpdateData chooses the UpdateType, then Update,
 * Restore and CleanUp each return a success flag, with failure detail in ErrorType and
 * ErrorMessage.
 */
using Garbedor.Shared.Messaging;

namespace Garbedor.ServiceGuard.Lib.Update
{
    public interface IUpdateFiles
    {
        AgentUpdateResult ErrorType { get; }
        string ErrorMessage { get; }
        string CustomFolderUpdate { get; set; }
        string CustomFolderBackup { get; set; }
        string CustomFolderInstall { get; set; }
        void SetUpdateData(UpdateType type);
        bool Update();
        bool Restore();
        bool CleanUp();
        void SetErrorFailedStart(string message);
    }
}
