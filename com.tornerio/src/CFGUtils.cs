/*
 * Reads and writes settings kept as key=value lines in config.ini beside the program. GetConfig
 * and SaveConfig both reload the whole file through Load, and a save rewrites every line.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace com.tornerio
{
    /// <summary>
    /// Settings kept as key=value lines in config.ini beside the program.
    /// </summary>
    public class CFGUtils
    {
        private static string ConfigFile
        {
            get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "config.ini"); }
        }

        public static string GetConfig(string key, string defaultValue)
        {
            string value;
            return Load().TryGetValue(key, out value) ? value : defaultValue;
        }

        public static void SaveConfig(string key, string value)
        {
            var config = Load();
            // Overwrites the key's value instead of adding a second line for it.
            config[key] = value;
            File.WriteAllLines(ConfigFile, config.Select(kv => kv.Key + "=" + kv.Value));
        }

        private static Dictionary<string, string> Load()
        {
            var config = new Dictionary<string, string>();
            if (File.Exists(ConfigFile))
            {
                foreach (var line in File.ReadAllLines(ConfigFile))
                {
                    int i = line.IndexOf('=');
                    // Splits at the first '=', so a value may itself hold '='. A line with no '='
                    // or with an empty key is skipped, and a later duplicate key wins.
                    if (i > 0)
                        config[line.Substring(0, i)] = line.Substring(i + 1);
                }
            }
            return config;
        }
    }
}
