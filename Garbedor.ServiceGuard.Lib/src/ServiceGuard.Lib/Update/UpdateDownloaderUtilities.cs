/*
 * Wraps the update downloader's side effects behind IUpdateDownloaderUtilities: file and folder
 * checks, zip extraction, a hash comparison and an HTTP download. DownloadFileAsync returns at
 * once and reports its end only through DownloadFileCompleted, which is raised on a thread-pool
 * thread. Each call replaces the cancellation source, so CancelDownloadFileAsync reaches only the
 * latest download.
 */
using System;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Garbedor.Infra.Shared;

namespace Garbedor.ServiceGuard.Lib.Update
{
    /// <summary>
    /// The download (HTTP), file, zip and hash work of the update downloader.
    /// </summary>
    public class UpdateDownloaderUtilities : IUpdateDownloaderUtilities
    {
        /// <summary>
        /// Shared by every instance and download. GetAsync with its default completion option reads
        /// the whole body into memory before returning, so the client's Timeout covers the full
        /// transfer and CopyToAsync only writes the buffer out.
        /// </summary>
        private static readonly HttpClient Client = new HttpClient();
        private CancellationTokenSource _cancel = new CancellationTokenSource();

        public event AsyncCompletedEventHandler DownloadFileCompleted;

        public void CancelDownloadFileAsync() => _cancel.Cancel();

        public void DownloadFileAsync(Uri uri, string fileName, object userToken)
        {
            // A fresh source per call means a Cancel from an earlier download does not leave this
            // one cancelled before it starts.
            _cancel = new CancellationTokenSource();
            CancellationToken token = _cancel.Token;
            Task.Run(async () =>
            {
                Exception error = null;
                try
                {
                    using HttpResponseMessage response = await Client.GetAsync(uri, token);
                    response.EnsureSuccessStatusCode();
                    await using FileStream file = File.Create(fileName);
                    await response.Content.CopyToAsync(file, token);
                }
                catch (Exception ex)
                {
                    // Every failure is caught and passed on as Error, including a non-success
                    // status or a cancellation, so nothing escapes the task.
                    error = ex;
                }
                // Cancelled reads the token, so a cancel that arrives after the copy has finished
                // still reports true, with Error null.
                DownloadFileCompleted?.Invoke(this, new AsyncCompletedEventArgs(error, token.IsCancellationRequested, userToken));
            });
        }

        public bool FileExists(string path) => File.Exists(path);

        public bool DirectoryExists(string path) => Directory.Exists(path);

        public void CreateDirectory(string path) => Directory.CreateDirectory(path);

        public void DeleteDirectory(string path) => Directory.Delete(path, true);

        /// <summary>
        /// With overwriteFiles true, files already in the destination are replaced; other files
        /// there stay.
        /// </summary>
        public void ExtractZipFileToDirectory(string sourceArchiveFileName, string destinationDirectoryName) =>
            ZipFile.ExtractToDirectory(sourceArchiveFileName, destinationDirectoryName, true);

        /// <summary>
        /// Counts files in every subfolder; the folders themselves are not counted.
        /// </summary>
        public int GetFileCountInDirectory(string path) => Directory.GetFiles(path, "*", SearchOption.AllDirectories).Length;

        /// <summary>
        /// The code knows one hash of a file: HashEngine's (MD5, Base64), which an archive without a hash algorithm uses.
        /// </summary>
        public bool HasSameHash(string path, string hash, short? hashAlgorithm) =>
            hashAlgorithm is null && HashEngine.CalculateHashOfFile(path) == hash;
    }
}
