/*
 * Declares an update downloader contract: download data is set through SetDownloadData, then
 * DownloadFiles, StopDownload and CheckDownloads act on it, with progress read from Busy, Done and
 * Error.
 */
using System.Collections.Generic;
using Garbedor.Shared.Messaging;

namespace Garbedor.ServiceGuard.Lib.Update
{
    public interface IUpdateDownloader
    {
        AgentUpdateResult ErrorType { get; }
        string ErrorMessage { get; }
        string CustomFolder { get; set; }

        bool Busy { get; }
        bool Done { get; }
        bool Error { get; }

        void SetDownloadData(IEnumerable<DownloadFile> archives, UpdateType update);

        void DownloadFiles();
        void StopDownload();
        bool CheckDownloads();
    }
}
