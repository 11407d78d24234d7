/*
 * Gathers the download and file-system operations an update download needs behind one interface:
 * an asynchronous download with a completion event and cancel, directory handling, zip extraction,
 * file counting and hash comparison.
 */
using System;
using System.ComponentModel;

namespace Garbedor.ServiceGuard.Lib.Update
{
    public interface IUpdateDownloaderUtilities
    {
        event AsyncCompletedEventHandler DownloadFileCompleted;

        void CancelDownloadFileAsync();
        void DownloadFileAsync(Uri uri, string fileName, object userToken);
        bool FileExists(string path);
        bool DirectoryExists(string path);
        void CreateDirectory(string path);
        void DeleteDirectory(string path);
        void ExtractZipFileToDirectory(string sourceArchiveFileName, string destinationDirectoryName);
        int GetFileCountInDirectory(string path);
        bool HasSameHash(string path, string hash, short? hashAlgorithm);
    }
}
