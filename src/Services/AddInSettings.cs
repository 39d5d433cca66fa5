using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using MigratorAddIn.Util;

namespace MigratorAddIn.Services
{
    /// <summary>
    /// The add-in's effective configuration. Two external knobs, no secrets here: the
    /// cloud base URL and a "don't ask again" switch. The environment variable always
    /// wins over the JSON file, so an IT rollout can pin the cloud server (and a tester
    /// can point one workstation at a test server) without ever writing config into the
    /// install directory.
    /// </summary>
    public sealed class AddInSettings
    {
        /// <summary>Built-in fallback when neither the env var nor the settings file sets
        /// one. Override via <c>%APPDATA%\Galvovo\LAD2SCL\settings.json</c> with
        /// <c>{"cloudBaseUrl":"https://..."}</c>.</summary>
        public const string DefaultCloudBaseUrl = "https://tia.galvovo.example";

        public string CloudBaseUrl { get; private set; }

        /// <summary>True once the user ticked "don't show the cloud-close notice again".</summary>
        public bool SuppressCloseNotice { get; private set; }

        /// <summary>Per-user directory for the documentation we download from the cloud
        /// (<c>%APPDATA%\Galvovo\LAD2SCL\docs</c>, falling back to the temp dir).</summary>
        public static string DocsDirectory()
        {
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, "Galvovo", "LAD2SCL", "docs");
            }
            catch
            {
                try
                {
                    return Path.Combine(Path.GetTempPath(), "lad2scl-docs");
                }
                catch
                {
                    return null;
                }
            }
        }

        private AddInSettings()
        {
        }

        /// <summary>JSON settings file path, or null when the profile can't be resolved.</summary>
        public static string SettingsPath()
        {
            try
            {
                string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
                return Path.Combine(appData, "Galvovo", "LAD2SCL", "settings.json");
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Loads settings with precedence env var &gt; settings.json &gt; built-in default.
        /// Never throws: an unreadable file just falls through to the next layer.
        /// </summary>
        public static AddInSettings Load()
        {
            var s = new AddInSettings();
            // The default is assigned before the try, so any exception during loading still leaves
            // a usable URL.
            s.CloudBaseUrl = DefaultCloudBaseUrl;
            try
            {
                var file = ReadFile(SettingsPath());
                // A value from the environment or the file is trimmed. A value that is blank or
                // whitespace-only in either source falls through to the next layer.
                s.CloudBaseUrl = Resolve("MIGRATOR_CLOUD_URL", file, "cloudBaseUrl", DefaultCloudBaseUrl);
                s.SuppressCloseNotice = ReadBool(file, "suppressCloseNotice");
            }
            catch
            {
                // Keep the defaults; a broken settings file must not stop the add-in loading.
            }

            return s;
        }

        /// <summary>Persists the flag by merging into settings.json, preserving every other
        /// key.</summary>
        public static void SetSuppressCloseNotice(bool value)
        {
            try
            {
                string path = SettingsPath();
                if (string.IsNullOrEmpty(path))
                {
                    return;
                }

                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                {
                    Directory.CreateDirectory(dir);
                }

                // The flag is merged into whatever ReadFile returns, so other keys already in the
                // file are written back unchanged.
                var d = ReadFile(path) ?? new Dictionary<string, object>();
                d["suppressCloseNotice"] = value;
                // The file is written to a .tmp copy first and then swapped in. An interrupted
                // write therefore never leaves settings.json half-written.
                string tmp = path + ".tmp";
                File.WriteAllText(tmp, Json.Stringify(d), new UTF8Encoding(false));
                // File.Replace requires the target to exist, so the first save uses Move instead.
                if (File.Exists(path))
                {
                    File.Replace(tmp, path, null);
                }
                else
                {
                    File.Move(tmp, path);
                }
            }
            catch
            {
                // Losing the preference is harmless; never let it bubble into the TIA host.
            }
        }

        private static string Resolve(
            string envName, Dictionary<string, object> file, string jsonKey, string fallback)
        {
            try
            {
                var fromEnv = Environment.GetEnvironmentVariable(envName);
                if (!string.IsNullOrWhiteSpace(fromEnv))
                {
                    return fromEnv.Trim();
                }
            }
            catch
            {
                // Env block unreadable: fall through to file / default.
            }

            if (file != null && file.ContainsKey(jsonKey))
            {
                // A non-string value, for example a number under cloudBaseUrl, is ignored and
                // falls through to the fallback.
                var v = file[jsonKey] as string;
                if (v != null && !string.IsNullOrWhiteSpace(v))
                {
                    return v.Trim();
                }
            }

            return fallback;
        }

        private static Dictionary<string, object> ReadFile(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return null;
                }

                var text = File.ReadAllText(path);
                return string.IsNullOrWhiteSpace(text) ? null : Json.Parse(text);
            }
            catch
            {
                return null;
            }
        }

        private static bool ReadBool(Dictionary<string, object> d, string key)
        {
            // Only the JSON literal true counts. The string "true", the number 1 or a missing file
            // all read as false.
            return d != null && d.ContainsKey(key) && d[key] is bool && (bool)d[key];
        }
    }
}
