// Stands in for the platform part of Xamarin.Essentials: SecureStorage and Preferences keep their values in
// files under the app's data folder; Launcher shows the address it opens on the host as "open ADDRESS".
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Android.App;
using Android.OS;

namespace Xamarin.Essentials
{
    public static class Platform
    {
        public static void Init(Activity activity, Bundle bundle)
        {
            if (AndroidHost.CurrentActivity == null) AndroidHost.CurrentActivity = activity;
        }
    }

    /// <summary>A string map kept in one JSON file under AndroidHost.DataDir.</summary>
    internal static class KeyValueFile
    {
        static readonly object gate = new object();

        static Dictionary<string, string> Load(string path) =>
            File.Exists(path) ? JsonSerializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(path)) : new Dictionary<string, string>();

        public static string Get(string name, string key)
        {
            lock (gate) return Load(Path.Combine(AndroidHost.DataDir, name)).TryGetValue(key, out var v) ? v : null;
        }

        /// <summary>Sets (value not null) or removes a key; tells whether the key was there.</summary>
        public static bool Set(string name, string key, string value)
        {
            lock (gate)
            {
                var path = Path.Combine(AndroidHost.DataDir, name);
                var map = Load(path);
                var had = map.Remove(key);
                if (value != null) map[key] = value;
                File.WriteAllText(path, JsonSerializer.Serialize(map));
                return had;
            }
        }
    }

    public static class SecureStorage
    {
        const string FileName = "securestorage.json";

        public static Task<string> GetAsync(string key) => Task.FromResult(KeyValueFile.Get(FileName, key));

        public static Task SetAsync(string key, string value)
        {
            KeyValueFile.Set(FileName, key, value);
            return Task.CompletedTask;
        }

        public static bool Remove(string key) => KeyValueFile.Set(FileName, key, null);
    }

    public static class Preferences
    {
        const string FileName = "preferences.json";

        public static string Get(string key, string defaultValue) => KeyValueFile.Get(FileName, key) ?? defaultValue;

        public static void Set(string key, string value) => KeyValueFile.Set(FileName, key, value);
    }

    public static class Launcher
    {
        public static Task OpenAsync(System.Uri uri)
        {
            AndroidHost.Print("open " + uri);
            return Task.CompletedTask;
        }
    }
}
