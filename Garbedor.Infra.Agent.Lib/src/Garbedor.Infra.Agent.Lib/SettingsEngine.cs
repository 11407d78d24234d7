/*
 * Keeps string settings as a flat JSON object of key names to values in a file under the local
 * app-data folder. Values are read and written as plain text or encrypted for the machine. Every
 * access loads the whole file, and every save rewrites all of it. Encrypted values use a random
 * per-file salt that is stored in plain text under the Salt key. The first encrypted access that
 * finds no salt creates one and re-encrypts AgentPassword and RsaInfo from the fixed legacy salt.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Garbedor.ServiceGuard.Lib;
using Garbedor.ServiceGuard.Lib.Update;
using Garbedor.Shared.Messaging;
using Garbedor.Infra.Agent.Lib.Security;
using Microsoft.Extensions.Options;
using System.Security.Cryptography;
using System.Text;
using System.Diagnostics.CodeAnalysis;

namespace Garbedor.Infra.Agent.Lib
{
    public class SettingsEngine
    {
        public enum Mode
        {
            PlainText,
            Encrypted,
            EnvironmentFirst,
            SettingsFirst
        }

        /// <summary>
        /// The member names themselves are the JSON keys and environment variable names, so
        /// renaming a member stops it from finding values already stored under the old name.
        /// </summary>
        public enum key
        {
            AgentName,
            AgentPassword,
            RsaInfo,
            UserName,
            UserPassword,
            Instance,
            Salt,
            Username,
            Password,
            AccountName
        }

        public static string GetStringValue(string fileName, key key, Mode mode)
        {
            if (mode == Mode.EnvironmentFirst || mode == Mode.SettingsFirst)
            {
                // The file value is read as plain text and never decrypted here. Example: with
                // EnvironmentFirst and no AgentName variable set, the empty string loses to the
                // file value; if the variable is set, it wins.
                var fromEnvironment = Environment.GetEnvironmentVariable(key.ToString()) ?? string.Empty;
                var fromSettings = GetStringValue(fileName, key, Mode.PlainText);
                var (first, second) = mode == Mode.EnvironmentFirst ? (fromEnvironment, fromSettings) : (fromSettings, fromEnvironment);
                return first != string.Empty ? first : second;
            }

            // The salt is fetched before the file is read because GetSalt may rewrite stored
            // values under a new salt; reading first would pair old ciphertext with the new salt.
            byte[] salt = GetSalt(mode, fileName);
            var settings = GetAllSettings(fileName);
            // A missing key gives an empty string in every mode, so callers cannot tell missing
            // from empty.
            if (!settings.ContainsKey(key.ToString()))
                return string.Empty;

            var value = settings[key.ToString()];
            switch (mode)
            {
                case Mode.PlainText:
                    return value;
                case Mode.Encrypted:
                    try
                    {
                        return Encryption.DecryptStringOnMachine(value, DataProtectionScope.LocalMachine, salt);
                    }
                    catch (CryptographicException ex)
                    {
                        Console.WriteLine("-----------------------------");
                        Console.WriteLine(ex);
                        Console.WriteLine("-----------------------------");

                        string filePath = GetSettingsFilePath(fileName);
                        if (File.Exists(filePath))
                        {
                            File.Copy(filePath, GetSettingsFilePath(fileName + ".bak"), true);
                            File.Delete(filePath);
                        }

                        return string.Empty;
                    }
                default:
                    throw new InvalidOperationException($"Unknown mode {mode}.");
            }
        }

        /// <summary>
        /// Only PlainText and Encrypted can be written; the two lookup modes throw.
        /// </summary>
        public static void SaveStringValue(string fileName, key key, string value, Mode mode)
        {
            string settingsValue;
            switch (mode)
            {
                case Mode.PlainText:
                    settingsValue = value;
                    break;
                case Mode.Encrypted:
                    // GetSalt runs before the file is loaded below, so the reload already holds
                    // any salt and re-encrypted values it just saved instead of overwriting them
                    // with a stale copy.
                    settingsValue = Encryption.EncryptStringOnMachine(value, DataProtectionScope.LocalMachine, GetSalt(mode, fileName));
                    break;
                default:
                    throw new InvalidOperationException($"Unknown mode {mode}.");
            }

            var settings = GetAllSettings(fileName);
            if (settings.ContainsKey(key.ToString()))
            {
                settings[key.ToString()] = settingsValue;
            }
            else
            {
                settings.Add(key.ToString(), settingsValue);
            }

            SaveAllSettings(fileName, settings);
        }

        private static void SaveAllSettings(string fileName, Dictionary<string, string> settings)
        {
            File.WriteAllText(GetSettingsFilePath(fileName), JsonEngine.ToJson(settings));
        }

        /// <summary>
        /// A missing or whitespace-only file gives an empty dictionary, so reads on a fresh install
        /// return empty strings.
        /// </summary>
        private static Dictionary<string, string> GetAllSettings(string fileName)
        {
            var filePath = GetSettingsFilePath(fileName);
            if (File.Exists(filePath))
            {
                var settingsString = File.ReadAllText(filePath);
                if (string.IsNullOrWhiteSpace(settingsString))
                {
                    return new Dictionary<string, string>();
                }

                return JsonEngine.FromJson<Dictionary<string, string>>(settingsString);
            }

            return new Dictionary<string, string>();
        }

        public static string GetSettingsFileName()
        {
            return "Settings.json";
        }
        public static string GetUserFileName()
        {
            return "User.json";
        }

        private static string GetSettingsFilePath(string fileName)
        {
            return Path.Combine(GetSettingsFileDirectory(), fileName);
        }

        public static string GetSettingsFileDirectory()
        {
            var storage = new Storage(new OptionsWrapper<StorageSettings>(new StorageSettings()));
            var localAppDataFolder = storage.GetLocalAppDataFolder();

            if (!Directory.Exists(localAppDataFolder))
            {
                Directory.CreateDirectory(localAppDataFolder);
            }

            return localAppDataFolder;
        }

        /// <summary>
        /// Counts as configured when Settings.json has a non-blank entry under the literal
        /// AgentName key, or when User.json merely exists, whatever its contents.
        /// </summary>
        public static bool UserIsAlreadyConfigured()
        {
            var path = GetSettingsFileDirectory();

            var pathWithfileName = Path.Combine(path, GetSettingsFileName());
            if (File.Exists(pathWithfileName))
            {
                var settings = JsonEngine.FromJsonOrDefault<Dictionary<string, string>>(File.ReadAllText(pathWithfileName));
                if (settings.ContainsKey("AgentName") && !string.IsNullOrWhiteSpace(settings["AgentName"]))
                {
                    return true;
                }
            }

            if (File.Exists(Path.Combine(path, GetUserFileName())))
            {
                return true;
            }

            return false;
        }

        [SuppressMessage("Major Bug", "pattern:S5443")]
        protected static byte[] GetSalt(Mode mode, string fileName)
        {
            if (mode == Mode.Encrypted)
            {
                // Reading the salt in PlainText mode keeps this call from re-entering GetSalt.
                var salt = GetStringValue(fileName, key.Salt, Mode.PlainText);
                if (string.IsNullOrEmpty(salt))
                {
                    string filePath = GetSettingsFilePath(fileName);
                    if (File.Exists(filePath))
                    {
                        // This backup lets the catch below restore the file if re-encryption fails
                        // partway, for example after AgentPassword is rewritten but RsaInfo
                        // throws.
                        File.Copy(filePath, filePath + ".bak", true);
                    }

                    try
                    {
                        // 64 random bytes encode to an 88-character base64 string: 22 groups of
                        // four characters, with the last group padded by "==".
                        salt = GenerateKey(64);
                        var keyArray = Convert.FromBase64String(salt);
                        var oldsalt = Encoding.Unicode.GetBytes("LEGACY_SALT_PLACEHOLDER");

                        // The salt is saved only after both values are re-encrypted, so a failure
                        // leaves it unset and the next encrypted access tries again.
                        UpdateSalt(key.AgentPassword, fileName, oldsalt, keyArray);
                        UpdateSalt(key.RsaInfo, fileName, oldsalt, keyArray);

                        SaveStringValue(fileName, key.Salt, salt, Mode.PlainText);
                    }
                    catch (Exception)
                    {
                        if (File.Exists(filePath + ".bak"))
                        {
                            File.Copy(filePath + ".bak", filePath, true);
                        }

                        // The new salt is discarded and callers fall back to the legacy salt
                        // bytes, which match the values still held in the restored file.
                        return Encoding.Unicode.GetBytes("LEGACY_SALT_PLACEHOLDER");
                    }
                }

                return Convert.FromBase64String(salt);
            }

            return null;
        }

        private static void UpdateSalt(key key, string fileName, byte[] oldSalt, byte[] newSalt)
        {
            // The raw ciphertext is read and written back in PlainText mode, so salt creation is
            // not re-entered while it is running.
            var value = GetStringValue(fileName, key, Mode.PlainText);
            if (!string.IsNullOrEmpty(value))
            {
                value = Encryption.EncryptStringOnMachine(
                    Encryption.DecryptStringOnMachine(value,
                                                DataProtectionScope.LocalMachine, oldSalt),
                    DataProtectionScope.LocalMachine,
                    newSalt);

                SaveStringValue(fileName, key, value, Mode.PlainText);
            }
        }

        private static string GenerateKey(int length)
        {
            var knownHash = new byte[length];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create())
                rng.GetBytes(knownHash);
            return Convert.ToBase64String(knownHash);
        }
    }
}
