using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Garbedor.Infra.Agent.Lib;

namespace Garbedor.Tests
{
    /// <summary>
    /// The agent's settings folder is machine-wide (no setting moves it): a test keeps the files it found there and puts
    /// them back when it ends, removing the ones it made.
    /// </summary>
    internal sealed class SettingsFolder : IDisposable
    {
        public readonly string Path = SettingsEngine.GetSettingsFileDirectory();
        private readonly Dictionary<string, byte[]> _found;

        /// <summary>
        /// Every file in the folder is read into memory, keyed by its full path.
        /// </summary>
        public SettingsFolder() => _found = Directory.GetFiles(Path).ToDictionary(f => f, File.ReadAllBytes);

        public void Dispose()
        {
            // Files the test created are removed.
            foreach (string file in Directory.GetFiles(Path).Where(f => !_found.ContainsKey(f)))
                File.Delete(file);
            // Only files that are missing or changed are written back.
            foreach (var (file, bytes) in _found.Where(kv => !File.Exists(kv.Key) || !File.ReadAllBytes(kv.Key).SequenceEqual(kv.Value)))
                File.WriteAllBytes(file, bytes);
        }
    }
}
