// Stands in for Android's Context, Intent, Bundle and the small platform types the app and its head name
// (Android.Content, Android.OS, Android.Runtime, Android.Net, Android.Security, Android.Content.PM).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Android.App;
using Android.OS;

namespace Android.Content
{
    [System.Flags]
    public enum ActivityFlags
    {
        NewTask = 0x10000000,
        ClearTop = 0x04000000,
        SingleTop = 0x20000000,
        NoHistory = 0x40000000,
    }

    public class ActivityNotFoundException : System.Exception
    {
        public ActivityNotFoundException(string message) : base(message)
        {
        }
    }

    public class Context
    {
        public const string AlarmService = "alarm";
        public const string ClipboardService = "clipboard";
        public const string ConnectivityService = "connectivity";
        public const string NotificationService = "notification";

        static readonly ClipboardManager clipboard = new ClipboardManager();
        static readonly AlarmManager alarms = new AlarmManager();
        static readonly NotificationManager notifications = new NotificationManager();

        public Java.IO.File FilesDir => new Java.IO.File(AndroidHost.DataDir);

        /// <summary>The app's package: named after the assembly of the running activity.</summary>
        public string PackageName => (AndroidHost.CurrentActivity?.GetType() ?? GetType()).Assembly.GetName().Name;

        public global::Android.Content.PM.PackageManager PackageManager { get; } = new global::Android.Content.PM.PackageManager();

        /// <summary>Granted once the app has asked for it (Activity.RequestPermissions): this device's user grants every request.</summary>
        public global::Android.Content.PM.Permission CheckSelfPermission(string permission)
        {
            lock (AndroidHost.GrantedPermissions)
                return AndroidHost.GrantedPermissions.Contains(permission) ? global::Android.Content.PM.Permission.Granted : global::Android.Content.PM.Permission.Denied;
        }

        public object GetSystemService(string name)
        {
            switch (name)
            {
                case ClipboardService: return clipboard;
                case ConnectivityService: return new global::Android.Net.ConnectivityManager();
                case AlarmService: return alarms;
                case NotificationService: return notifications;
                default: return null;
            }
        }

        /// <summary>
        /// With no current activity the intent is silently dropped. Android's startActivity throws
        /// ActivityNotFoundException when no activity can take the intent.
        /// </summary>
        public virtual void StartActivity(Intent intent) => AndroidHost.CurrentActivity?.StartActivity(intent);
    }

    public class ClipData
    {
        ClipData(string label, string text)
        {
            Label = label;
            Text = text;
        }

        public string Label { get; }

        public string Text { get; }

        public static ClipData NewPlainText(string label, string text) => new ClipData(label, text);
    }

    public class ClipboardManager
    {
        public ClipData PrimaryClip { get; set; }
    }

    public class Intent
    {
        public const string ActionView = "android.intent.action.VIEW";

        public Intent()
        {
        }

        public Intent(string action)
        {
            Action = action;
        }

        public Intent(string action, global::Android.Net.Uri data)
        {
            Action = action;
            Data = data;
        }

        /// <summary>
        /// The context argument is ignored and only the class is kept. Android's Intent(Context,
        /// Class) builds its component from the context's package and the class name.
        /// </summary>
        public Intent(Context context, System.Type type)
        {
            Component = type;
        }

        public string Action { get; set; }

        public global::Android.Net.Uri Data { get; set; }

        public string DataString => Data?.ToString();

        /// <summary>The activity class an explicit intent names.</summary>
        public System.Type Component { get; set; }

        public ActivityFlags Flags { get; set; }

        public Bundle Extras { get; } = new Bundle();

        public Intent AddFlags(ActivityFlags flags)
        {
            Flags |= flags;
            return this;
        }

        public Intent SetFlags(ActivityFlags flags)
        {
            Flags = flags;
            return this;
        }

        public Intent PutExtra(string name, string value) => Put(name, value);

        public Intent PutExtra(string name, byte[] value) => Put(name, value);

        public Intent PutExtra(string name, int value) => Put(name, value);

        public Intent PutExtra(string name, long value) => Put(name, value);

        public Intent PutExtra(string name, bool value) => Put(name, value);

        Intent Put(string name, object value)
        {
            Extras.Values[name] = value;
            return this;
        }

        public bool HasExtra(string name) => Extras.ContainsKey(name);

        public string GetStringExtra(string name) => Extras.GetString(name);

        public byte[] GetByteArrayExtra(string name) => Extras.Values.TryGetValue(name, out var v) ? v as byte[] : null;

        public int GetIntExtra(string name, int defaultValue) => Extras.Values.TryGetValue(name, out var v) && v is int i ? i : defaultValue;

        public long GetLongExtra(string name, long defaultValue) => Extras.Values.TryGetValue(name, out var v) && v is long l ? l : defaultValue;

        public bool GetBooleanExtra(string name, bool defaultValue) => Extras.Values.TryGetValue(name, out var v) && v is bool b ? b : defaultValue;
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string Camera = "android.permission.CAMERA";
        }
    }
}

namespace Android.Content.PM
{
    public enum Permission
    {
        Granted = 0,
        Denied = -1,
    }

    public class PackageInfo
    {
        public string VersionName { get; internal set; }
    }

    public class PackageManager
    {
        /// <summary>The version is the one the package's assembly carries.</summary>
        public PackageInfo GetPackageInfo(string packageName, int flags)
        {
            // The flags argument is ignored, and the package is looked up among the assemblies
            // loaded in this process rather than among installed packages as on Android. A missing
            // name still throws NameNotFoundException, and the version is cut at its first '+', so
            // "1.2.0+abc" gives "1.2.0".
            var assembly = System.AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == packageName)
                ?? throw new NameNotFoundException(packageName);
            var info = assembly.GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?.InformationalVersion;
            return new PackageInfo { VersionName = info?.Split('+')[0] ?? assembly.GetName().Version?.ToString() };
        }

        public class NameNotFoundException : System.Exception
        {
            public NameNotFoundException(string name) : base(name)
            {
            }
        }
    }

    [System.Flags]
    public enum ConfigChanges
    {
        Orientation = 0x80,
        ScreenSize = 0x400,
        UiMode = 0x200,
        ScreenLayout = 0x100,
        SmallestScreenSize = 0x800,
    }
}

namespace Android.OS
{
    public class Bundle
    {
        internal Dictionary<string, object> Values { get; } = new Dictionary<string, object>();

        public bool ContainsKey(string key) => Values.ContainsKey(key);

        public string GetString(string key) => Values.TryGetValue(key, out var v) ? v as string : null;

        public void PutString(string key, string value) => Values[key] = value;
    }
}

namespace Android.Runtime
{
    public static class ResourceIdManager
    {
        /// <summary>Resource ids are fixed here; nothing to update.</summary>
        public static void UpdateIdValues()
        {
        }
    }
}

namespace Android.Net
{
    public class Network
    {
    }

    public class LinkProperties
    {
        public System.Collections.Generic.IList<Java.Net.InetAddress> DnsServers { get; } = new List<Java.Net.InetAddress>();
    }

    /// <summary>One active network whose DNS servers are ANDROID_DNS_SERVERS (comma separated; default 127.0.0.1).</summary>
    public class ConnectivityManager
    {
        /// <summary>
        /// Never null here, whereas Android's ActiveNetwork is null when no default network is
        /// connected.
        /// </summary>
        public Network ActiveNetwork { get; } = new Network();

        public LinkProperties GetLinkProperties(Network network)
        {
            if (network == null) return null;
            var link = new LinkProperties();
            foreach (var a in (System.Environment.GetEnvironmentVariable("ANDROID_DNS_SERVERS") ?? "127.0.0.1").Split(',', System.StringSplitOptions.RemoveEmptyEntries | System.StringSplitOptions.TrimEntries))
                link.DnsServers.Add(new Java.Net.InetAddress(a));
            return link;
        }
    }

    public class Uri
    {
        readonly string text;

        Uri(string text)
        {
            this.text = text;
        }

        public static Uri Parse(string uriString) => new Uri(uriString);

        public override string ToString() => text;
    }
}

namespace Android.Security
{
    /// <summary>The system certificate installer: an intent carrying a PKCS#12 archive.</summary>
    public static class KeyChain
    {
        public const string ActionInstall = "android.credentials.INSTALL";
        public const string ExtraPkcs12 = "PKCS12";
        public const string ExtraName = "name";

        public static global::Android.Content.Intent CreateInstallIntent() => new global::Android.Content.Intent(ActionInstall);
    }
}
