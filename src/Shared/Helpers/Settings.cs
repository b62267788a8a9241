/*
 * Holds one process-wide JSON settings object built from one or more files. AddFile parses the
 * first existing file and merges each later one into it. GetValue reads a top-level key and
 * converts it to the requested type, falling back to the given default whenever anything is
 * missing or fails.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.IO;
using Newtonsoft.Json.Converters;

namespace ApplicationUpdater.Shared.Helpers
{
    public static class Settings
    {
        private static JObject _settingsObject;

        public static T GetValue<T>(string key, T defaultValue)
        {
            if (_settingsObject == null)
                return defaultValue;

            // Lookups are top-level only, and the key must match exactly.
            if (!_settingsObject.ContainsKey(key))
                return defaultValue;

            if (_settingsObject[key] == null)
                return defaultValue;

            try
            {
                // ToObject handles complex types. If it throws, Value<T> is tried for simple
                // conversions, and a failure there too returns the default instead of throwing.
                return _settingsObject[key].ToObject<T>();
            }
            catch
            {
                try
                {
                    return _settingsObject[key].Value<T>();
                }
                catch
                {
                    return defaultValue;
                }
            }
        }

        public static void AddFile(string jsonFilePath)
        {
            // A missing file is ignored, but malformed JSON makes JObject.Parse throw.
            if (!File.Exists(jsonFilePath))
                return;

            using (var file = File.OpenRead(jsonFilePath))
            using (var streamReader = new StreamReader(file))
            {
                var json = streamReader.ReadToEnd();

                if (_settingsObject == null)
                {
                    _settingsObject = JObject.Parse(json);
                }
                else
                {
                    // Later files override scalar values of earlier ones and merge objects
                    // property by property. Arrays are combined as a union without duplicate
                    // items.
                    _settingsObject.Merge(JObject.Parse(json), new JsonMergeSettings()
                    {
                        MergeArrayHandling = MergeArrayHandling.Union,
                    });
                }
            }
        }
    }
}
