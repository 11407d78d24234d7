/*
 * Keeps named settings as a flat string-to-string JSON dictionary in a file under the local app
 * data folder, with each value stored as plain text or encrypted with machine scope. No state is
 * cached: every read loads the whole file through GetAllSettings, and every save loads it, changes
 * one entry and rewrites the whole file through SaveAllSettings. UserIsAlreadyConfigured looks at
 * the files directly. It reports true when Settings.json holds a non-blank AgentName, or when
 * User.json exists at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using Garbedor.Infra.Shared.Messaging;

namespace Garbedor.Infra.Agent
{
    internal class SettingsEngine
    {
        /// <summary>
        /// The lookup key is the enum member's name from ToString, for example "AgentName". An
        /// absent key returns an empty string, so callers cannot tell a missing setting from a
        /// stored empty value.
        /// </summary>
        internal static string GetStringValue(string fileName, key key, Mode mode)
        {
            Dictionary<string, string> allSettings = GetAllSettings(fileName);
            if (!allSettings.ContainsKey(key.ToString()))
            {
                return string.Empty;
            }
            string storedValue = allSettings[key.ToString()];

            // The mode must match the one used when the value was saved. Reading an encrypted
            // entry with PlainText returns the stored ciphertext unchanged.
            switch (mode)
            {
                case Mode.PlainText:
                    return storedValue;
                case Mode.Encrypted:
                    return Encryption.DecryptStringOnMachine(storedValue, DataProtectionScope.LocalMachine);
                default:
                    // Reachable only for a value outside the declared members, such as an integer
                    // cast to Mode.
                    throw new InvalidOperationException(string.Format("Unknown mode {0}.", mode));
            }
        }

        internal static void SaveStringValue(string fileName, key key, string value, Mode mode)
        {
            // The value is converted before the file is touched, so an unknown mode throws without
            // reading or rewriting the file.
            string parsedValue;
            switch (mode)
            {
                case Mode.PlainText:
                    parsedValue = value;
                    break;
                case Mode.Encrypted:
                    parsedValue = Encryption.EncryptStringOnMachine(value, DataProtectionScope.LocalMachine);
                    break;
                default:
                    throw new InvalidOperationException(string.Format("Unknown mode {0}.", mode));
            }

            Dictionary<string, string> allSettings = GetAllSettings(fileName);
            // An existing entry is overwritten and a new one is added; all other keys read from
            // the file are written back as they were.
            if (allSettings.ContainsKey(key.ToString()))
            {
                allSettings[key.ToString()] = parsedValue;
            }
            else
            {
                allSettings.Add(key.ToString(), parsedValue);
            }

            SaveAllSettings(fileName, allSettings);
        }

        private static void SaveAllSettings(string fileName, Dictionary<string, string> settings)
        {
            // The whole file is replaced with the serialized dictionary; GetSettingsFilePath
            // creates the directory first if it is missing.
            string json = JsonEngine.ToJson(settings);
            File.WriteAllText(GetSettingsFilePath(fileName), json);
        }

        private static Dictionary<string, string> GetAllSettings(string fileName)
        {
            Dictionary<string, string> settings;
            string filePath = GetSettingsFilePath(fileName);
            // A missing file, or one holding only whitespace, yields an empty dictionary, so first
            // use needs no setup step.
            if (File.Exists(filePath))
            {
                string json = File.ReadAllText(filePath);
                if (string.IsNullOrWhiteSpace(json))
                {
                    settings = new Dictionary<string, string>();
                }
                else
                {
                    settings = JsonEngine.FromJson<Dictionary<string, string>>(json);
                }
            }
            else
            {
                settings = new Dictionary<string, string>();
            }
            return settings;
        }

        internal static string GetSettingsFileName()
        {
            return "Settings.json";
        }

        internal static string GetUserFileName()
        {
            return "User.json";
        }

        private static string GetSettingsFilePath(string fileName)
        {
            return Path.Combine(GetSettingsFileDirectory(), fileName);
        }

        internal static string GetSettingsFileDirectory()
        {
            string settingsDirectory = Storage.GetLocalAppDataFolder();
            // The folder is created on demand, so every path built from it can be written straight
            // away.
            if (!Directory.Exists(settingsDirectory))
            {
                Directory.CreateDirectory(settingsDirectory);
            }
            return settingsDirectory;
        }

        internal static bool UserIsAlreadyConfigured()
        {
            string settingsDirectory = GetSettingsFileDirectory();

            string newSettingsFilePath = Path.Combine(settingsDirectory, GetSettingsFileName());

            if (File.Exists(newSettingsFilePath))
            {
                string json = File.ReadAllText(newSettingsFilePath);
                Dictionary<string, string> newFormat = JsonEngine.FromJsonOrDefault<Dictionary<string, string>>(json);

                // The literal "AgentName" is the same string that key.AgentName.ToString()
                // produces, so it matches entries written by SaveStringValue.
                if (newFormat.ContainsKey("AgentName") && !string.IsNullOrWhiteSpace(newFormat["AgentName"]))
                {
                    return true;
                }
            }

            // For this file only its existence is checked; its content is not read.
            string oldUserFilePath = Path.Combine(settingsDirectory, GetUserFileName());
            if (File.Exists(oldUserFilePath))
            {
                return true;
            }

            return false;
        }

        internal enum Mode
        {
            PlainText,
            Encrypted
        }

        /// <summary>
        /// Member names are the JSON keys in the files, so renaming a member leaves values already
        /// saved under the old name unreachable.
        /// </summary>
        internal enum key
        {
            AgentName,
            AgentPassword,
            RsaInfo,
            UserName,
            UserPassword,
            Instance
        }
    }
}
