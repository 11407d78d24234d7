/*
 * Installs an update as an overlay. Update copies the install folder into a fresh backup, then
 * copies the update's files subfolder over the install folder; Restore copies the backup back, and
 * CleanUp deletes the backup and update folders. Paths are worked out on each access: from a
 * Custom override when it is set, else from the storage settings and the type given to
 * SetUpdateData, else from the service's process directory. Update keeps its failure in ErrorType
 * and ErrorMessage, while Restore and CleanUp only log it and return false.
 */
using System;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Garbedor.ServiceGuard.Lib.Service;
using Garbedor.Shared.Messaging;

namespace Garbedor.ServiceGuard.Lib.Update
{
    /// <summary>
    /// Installs the unzipped files of an update in the folder of the controlled service (the other end of the pipe,
    /// stopped by then), after a backup of that folder; copies the backup back on failure and removes both afterwards.
    /// </summary>
    public class UpdateFiles : IUpdateFiles
    {
        private readonly ServiceControlSettings _service;
        private readonly IOptions<StorageSettings> _storage;
        private readonly ILogger<UpdateFiles> _logger;
        /// <summary>
        /// Holds its default value until SetUpdateData sets it, and UpdateFolder depends on it.
        /// </summary>
        private UpdateType _type;

        public AgentUpdateResult ErrorType { get; private set; }
        public string ErrorMessage { get; private set; }
        public string CustomFolderUpdate { get; set; }
        public string CustomFolderBackup { get; set; }
        public string CustomFolderInstall { get; set; }

        public UpdateFiles(IOptions<ServiceControlSettings> service, IOptions<StorageSettings> storage, ILogger<UpdateFiles> logger)
        {
            _service = service.Value;
            _storage = storage;
            _logger = logger;
        }

        private string UpdateFolder => CustomFolderUpdate ?? UpdateDownloader.GetFolder(_storage, _type);
        /// <summary>
        /// By default the backup lies inside the update folder, so deleting that folder also
        /// removes the backup.
        /// </summary>
        private string BackupFolder => CustomFolderBackup ?? Path.Combine(UpdateFolder, "Backup");
        private string InstallFolder => CustomFolderInstall ?? _service.ProcessDirectory;

        /// <summary>
        /// Also resets the error state. The instance is a singleton in GuardSetup, so without this
        /// an earlier failure would still show.
        /// </summary>
        public void SetUpdateData(UpdateType type)
        {
            _type = type;
            ErrorType = AgentUpdateResult.AU_OK;
            ErrorMessage = null;
        }

        public bool Update()
        {
            try
            {
                // A stale backup is removed first so that Restore cannot bring back files from an
                // older install.
                if (Directory.Exists(BackupFolder))
                {
                    Directory.Delete(BackupFolder, true);
                }
                CopyFolder(InstallFolder, BackupFolder);
                // Files the update does not contain stay in the install folder. A failure here can
                // leave that folder partly overwritten, and Restore copies back every file that
                // was backed up.
                CopyFolder(Path.Combine(UpdateFolder, UpdateDownloader.FilesFolder), InstallFolder);
                _logger.LogInformation($"Installed the update in {InstallFolder}");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Unable to install the update in {InstallFolder}");
                ErrorType = AgentUpdateResult.AU_ERROR_UNEXPECTED;
                ErrorMessage = $"Unable to install the update: {ex.Message}";
                return false;
            }
        }

        public bool Restore()
        {
            try
            {
                CopyFolder(BackupFolder, InstallFolder);
                _logger.LogInformation($"Restored {InstallFolder} from {BackupFolder}");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, $"Unable to restore {InstallFolder}");
                return false;
            }
        }

        public bool CleanUp()
        {
            try
            {
                // Where is lazy, so each folder is checked just before its own delete, and a
                // missing one is skipped.
                foreach (string folder in new[] { BackupFolder, UpdateFolder }.Where(Directory.Exists))
                {
                    Directory.Delete(folder, true);
                }
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Unable to remove the update files");
                return false;
            }
        }

        public void SetErrorFailedStart(string message)
        {
            ErrorType = AgentUpdateResult.AU_ERROR_UNEXPECTED;
            ErrorMessage = message;
        }

        /// <summary>
        /// Copies each file to the same relative path under the target, creating subfolders and
        /// overwriting existing files. Empty folders are not copied and nothing already in the
        /// target is deleted. For example, C:\svc holding bin\a.dll gives &lt;target&gt;\bin\a.dll.
        /// </summary>
        private static void CopyFolder(string from, string to)
        {
            foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
            {
                string target = Path.Combine(to, Path.GetRelativePath(from, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target, true);
            }
        }
    }
}
