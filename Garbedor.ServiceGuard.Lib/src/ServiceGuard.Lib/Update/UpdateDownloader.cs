/*
 * Downloads are chained through the utilities' completion event: DownloadFiles starts only the
 * first one, and each completion starts the next. SetDownloadData resets the flags and error
 * first. Callers then watch Busy, Done and Error, and call CheckDownloads once Done is set. Every
 * failure goes through SetError, which records AU_ERROR_DOWNLOAD_FAILED. Paths are built from
 * CustomFolder when it is set, otherwise from the update type's folder.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Garbedor.Shared.Messaging;

namespace Garbedor.ServiceGuard.Lib.Update
{
    /// <summary>
    /// Downloads the archives of an update into its folder (Archives), one after the other, then checks each archive's
    /// hash and unzips them (Files), checking the number of files.
    /// </summary>
    public class UpdateDownloader : IUpdateDownloader
    {
        internal const string ArchivesFolder = "Archives";
        internal const string FilesFolder = "Files";

        private readonly IUpdateDownloaderUtilities _utilities;
        private readonly IOptions<StorageSettings> _storage;
        private readonly ILogger<UpdateDownloader> _logger;
        /// <summary>
        /// Empty until SetDownloadData supplies a copy of the caller's list.
        /// </summary>
        private List<DownloadFile> _archives = new List<DownloadFile>();
        private UpdateType _type;
        /// <summary>
        /// Index of the next archive to download. It is reset by DownloadFiles.
        /// </summary>
        private int _next;

        public AgentUpdateResult ErrorType { get; private set; }
        public string ErrorMessage { get; private set; }
        public string CustomFolder { get; set; }

        public bool Busy { get; private set; }
        public bool Done { get; private set; }
        public bool Error { get; private set; }

        public UpdateDownloader(IUpdateDownloaderUtilities utilities, IOptions<StorageSettings> storage, ILogger<UpdateDownloader> logger)
        {
            _utilities = utilities;
            _storage = storage;
            _logger = logger;
            // Subscribed once for the lifetime of the instance; each completion moves the chain
            // forward.
            _utilities.DownloadFileCompleted += OnDownloadFileCompleted;
        }

        /// <summary>
        /// The folder of an update type in the agent's data folder, which guard and agent both know: the one downloads, the other may install.
        /// </summary>
        public static string GetFolder(IOptions<StorageSettings> storage, UpdateType type) =>
            Path.Combine(new Storage(storage).GetLocalAppDataFolder(), "Update", type.ToString());

        /// <summary>
        /// Recomputed on every use, so changing CustomFolder or the update type between calls moves
        /// all paths.
        /// </summary>
        private string Folder => CustomFolder ?? GetFolder(_storage, _type);

        /// <summary>
        /// Archives are saved under their Name, so two archives with the same name share one path.
        /// </summary>
        private string ArchivePath(DownloadFile archive) => Path.Combine(Folder, ArchivesFolder, archive.Name);

        public void SetDownloadData(IEnumerable<DownloadFile> archives, UpdateType update)
        {
            // Null becomes an empty list, and DownloadFiles then sets Done at once. ToList copies
            // the list, so later changes by the caller are not seen.
            _archives = archives?.ToList() ?? new List<DownloadFile>();
            _type = update;
            Busy = Done = Error = false;
            ErrorType = AgentUpdateResult.AU_OK;
            ErrorMessage = null;
        }

        public void DownloadFiles()
        {
            Busy = true;
            try
            {
                // Removes the whole earlier folder, old Files included, so leftovers from a
                // previous update cannot pass the checks.
                if (_utilities.DirectoryExists(Folder))
                {
                    _utilities.DeleteDirectory(Folder);
                }
                _utilities.CreateDirectory(Path.Combine(Folder, ArchivesFolder));
                _next = 0;
                // Returns while the download is still running, with Busy still true.
                DownloadNext();
            }
            catch (Exception ex)
            {
                SetError($"Unable to download the update: {ex.Message}");
                Busy = false;
            }
        }

        public void StopDownload()
        {
            // The run is marked failed whatever the download's own outcome turns out to be.
            _utilities.CancelDownloadFileAsync();
            SetError("The download was stopped");
            Busy = false;
        }

        /// <summary>
        /// True only when every archive exists with its expected hash and the extracted file count
        /// equals the sum of FileCount; for example, archives of 12 and 30 files need 42 files in
        /// Files. It stops at the first bad archive, leaving any earlier archives already
        /// extracted.
        /// </summary>
        public bool CheckDownloads()
        {
            try
            {
                string files = Path.Combine(Folder, FilesFolder);
                _utilities.CreateDirectory(files);
                foreach (DownloadFile archive in _archives)
                {
                    if (!_utilities.FileExists(ArchivePath(archive)) || !_utilities.HasSameHash(ArchivePath(archive), archive.Hash, archive.HashAlgorithm))
                    {
                        return SetError($"The hash of {archive.Name} does not match {archive.Hash}");
                    }
                    _utilities.ExtractZipFileToDirectory(ArchivePath(archive), files);
                }

                int count = _utilities.GetFileCountInDirectory(files);
                int expected = _archives.Sum(a => a.FileCount);
                // SetError returns false, so the expression is true on a match and false, with the
                // error recorded, otherwise.
                return count == expected || SetError($"{count} files unzipped from {string.Join(", ", _archives.Select(a => a.Name))}, expected {expected}");
            }
            catch (Exception ex)
            {
                return SetError($"Unable to unzip the update: {ex.Message}");
            }
        }

        private void DownloadNext()
        {
            // After the last archive the chain ends here, and this is the only place Done is set.
            if (_next == _archives.Count)
            {
                Done = true;
                Busy = false;
                return;
            }

            // _next advances before the asynchronous call, so a completion that fires during the
            // call already sees the following index.
            DownloadFile archive = _archives[_next++];
            _logger.LogInformation($"Downloading {archive.Url} to {ArchivePath(archive)}");
            // The archive is passed as user state, so the completion handler can name its URL in
            // an error.
            _utilities.DownloadFileAsync(new Uri(archive.Url), ArchivePath(archive), archive);
        }

        private void OnDownloadFileCompleted(object sender, AsyncCompletedEventArgs e)
        {
            // A failure or cancellation ends the chain, and the remaining archives are not
            // downloaded.
            if (e.Error != null || e.Cancelled)
            {
                SetError($"Download of {((DownloadFile)e.UserState).Url} failed: {e.Error?.Message ?? "cancelled"}");
                Busy = false;
            }
            else
            {
                DownloadNext();
            }
        }

        /// <summary>
        /// Logs and records the message, then returns false so callers can return its result
        /// directly.
        /// </summary>
        private bool SetError(string message)
        {
            _logger.LogError(message);
            ErrorType = AgentUpdateResult.AU_ERROR_DOWNLOAD_FAILED;
            ErrorMessage = message;
            Error = true;
            return false;
        }
    }
}
