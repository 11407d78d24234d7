namespace Garbedor.ServiceGuard.Lib.Update
{
    /// <summary>
    /// An archive to download for an update: where it is, its hash and how many files it holds.
    /// </summary>
    public class DownloadFile
    {
        public string Name { get; set; }
        public string Url { get; set; }
        public string Hash { get; set; }
        /// <summary>
        /// Null is the only value whose hash UpdateDownloaderUtilities checks; any other value
        /// makes the check fail.
        /// </summary>
        public short? HashAlgorithm { get; set; }
        /// <summary>
        /// The archives' counts are summed and compared with the unzipped files.
        /// </summary>
        public int FileCount { get; set; }
    }
}
