using System;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using log4net;

namespace PresenceService
{
    /// <summary>
    /// Holds appSettings key/value pairs from an XML file and reloads them whenever the file
    /// changes.
    /// </summary>
    public static class XmlConfigurationManager
    {
        /// <summary>
        /// StringDictionary treats keys case-insensitively and stores them lowercased, so
        /// enumerating Keys yields lowercase names.
        /// </summary>
        public static readonly StringDictionary AppSettings = new StringDictionary();

        private static readonly ILog Log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        private static FileSystemWatcher Watcher;

        public static string ConfigFile { get; private set; }

        /// <summary>
        /// Initializes the XmlConfigurationManager
        /// </summary>
        /// <param name="configFileName">name of the file to watch</param>
        /// <exception cref="ArgumentException">if configFileName does not contain pathname</exception>
        public static void Initialize(string configFileName)
        {
            // The path must include a directory, as in "./settings.xml"; a bare file name throws.
            // That failure, like any other, is logged rather than passed to the caller.
            try
            {
                ConfigFile = configFileName;
                var directory = Path.GetDirectoryName(configFileName);
                var filename = Path.GetFileName(configFileName);

                if (string.IsNullOrEmpty(directory))
                {
                    throw new ArgumentException(configFileName);
                }
                // Re-initializing replaces the previous watcher, so only one file raises change
                // events.
                if (Watcher != null)
                {
                    Watcher.Dispose();
                    Watcher = null;
                }
                Watcher = new FileSystemWatcher(directory, filename);
                Watcher.Changed += WatcherOnChanged;
                Watcher.EnableRaisingEvents = true;
                // Loads once now, since the watcher fires only on later changes.
                ReadAppSettings();
            }
            catch (Exception e)
            {
                Log.Error($"Exception in {e.TargetSite.Name}", e);
            }
        }

        /// <summary>
        /// Saves in-memory configuration to disk
        /// </summary>
        public static void Save()
        {
            Save(ConfigFile);
        }

        /// <summary>
        /// Writes keys in sorted order as add elements and overwrites the file. Saving the watched
        /// file fires the watcher and reloads it. Failures are only logged.
        /// </summary>
        public static void Save(string filename)
        {
            try
            {
                var doc = new XDocument(
                    new XDeclaration("1.0", "utf-8", "yes")
                );
                var appSettings = new XElement("appSettings");
                lock (AppSettings)
                {
                    var keys = AppSettings.Keys.Cast<string>().OrderBy(k => k);
                    foreach (var key in keys)
                    {
                        // An entry loaded without a value attribute is written back without one.
                        var value = AppSettings[key];
                        appSettings.Add(new XElement(
                            "add",
                            new XAttribute("key", key),
                            value == null ? null : new XAttribute("value", value))
                        );
                    }
                }
                doc.Add(appSettings);
                doc.Save(filename);
            }
            catch (Exception e)
            {
                Log.Error($"Exception in {e.TargetSite.Name}", e);
            }
        }

        /// <summary>
        /// Retries for as long as the file is locked by another process, as it can be while still
        /// being written after a change event. Any other failure is logged and ends the loop.
        /// </summary>
        private static void ReadAppSettings()
        {
            var result = false;
            do
            {
                try
                {
                    var doc = XDocument.Load(ConfigFile);

                    // Cleared only after the file has loaded, so a failed load keeps the previous
                    // values. The lock keeps other reloads and readers from seeing it half filled.
                    lock (AppSettings)
                    {
                        AppSettings.Clear();

                        var appSettings = doc.Descendants("appSettings").FirstOrDefault();
                        var sb = new StringBuilder($"\nLoading from: {ConfigFile}\nApplication settings:\n");
                        if (appSettings != null)
                        {
                            ParseSettings(appSettings, sb);
                        }

                        Log.Debug(sb.ToString());
                    }

                }
                catch (Exception e)
                {
                    if (e.Message.Contains("because it is being used by another process"))
                    {
                        continue;
                    }

                    Log.Error($"Exception in {e.TargetSite.Name}", e);
                }
                result = true;
            } while (!result);
        }

        private static void ParseSettings(XContainer appSettings, StringBuilder sb)
        {
            if (appSettings == null)
            {
                throw new ArgumentNullException(nameof(appSettings));
            }

            var children = appSettings.Descendants("add");
            foreach (var child in children)
            {
                var key = child.Attribute("key")?.Value;
                var rawValue = child.Attribute("value")?.Value;

                // Entries without a key are skipped. A missing value attribute stores null.
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                // A repeated key overwrites the earlier value.
                AppSettings[key] = rawValue;
                var displayValue = ReplaceSensitiveSettingsWithStars(key, rawValue);

                sb.AppendFormat("\t{0} : {1}\n", key, displayValue);

            }
        }

        /// <summary>
        /// Masks values for logging. Any key containing "pw", "password" or "secret", ignoring
        /// case, is fully starred. For a key "connectionstring", everything after "Password=",
        /// in any case and wherever it stands, is replaced, so "Server=x;Password=abc;Timeout=5"
        /// becomes "Server=x;Password=*****".
        /// </summary>
        internal static string ReplaceSensitiveSettingsWithStars(string key, string value)
        {
            if (key.Contains("pw", CultureInfo.InvariantCulture) ||
                key.Contains("password", CultureInfo.InvariantCulture) ||
                key.Contains("secret", CultureInfo.InvariantCulture))
            {
                return "*****";
            }
            else if (string.Equals(key, "connectionstring", StringComparison.InvariantCultureIgnoreCase) && value != null && value.Contains("Password=", CultureInfo.InvariantCulture))
            {
                return Regex.Replace(value, "Password=(.+)", "Password=*****", RegexOptions.IgnoreCase);
            }

            return value;
        }

        /// <summary>
        /// Runs on a thread-pool thread, and one save can raise several Changed events.
        /// </summary>
        private static void WatcherOnChanged(object sender, FileSystemEventArgs e)
        {
            try
            {
                Log.Debug($"{e.ChangeType} {e.FullPath}");

                ReadAppSettings();
            }
            catch (IOException ex)
            {
                Log.Warn($"Exception in {ex.TargetSite.Name}", ex);
            }
            catch (Exception ex)
            {
                Log.Error($"Exception in {ex.TargetSite.Name}", ex);
            }
        }

        public static string PrintSettings()
        {
            var sb = new StringBuilder("Chime Settings:\n");

            lock (AppSettings)
            {
                foreach (string key in AppSettings.Keys)
                {
                    sb.AppendFormat("\t{0} : {1}\n", key, ReplaceSensitiveSettingsWithStars(key, AppSettings[key]));
                }
            }

            return sb.ToString();
        }
    }
}
