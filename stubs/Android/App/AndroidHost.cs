// Stands in for the Android device the app runs on: its data folder, the main-thread looper, the screen
// (where addresses opened outside the app and toasts show) and the activity lifecycle the system drives.
using System.Collections.Generic;
using System.IO;
using System.Threading;
using Android.Content;
using Android.OS;

namespace Android.App
{
    public static class AndroidHost
    {
        static string dataDir;
        static readonly Queue<System.Action> queue = new Queue<System.Action>();

        /// <summary>The app's data folder; default $HOME/.obtevo.</summary>
        public static string DataDir
        {
            get
            {
                var d = dataDir ?? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.UserProfile), ".obtevo");
                Directory.CreateDirectory(d);
                return d;
            }
            set { dataDir = value; }
        }

        public static int MainThreadId { get; set; }

        public static System.Action<string> Print { get; set; } = System.Console.WriteLine;

        public static Activity CurrentActivity { get; set; }

        /// <summary>A browser page the app opened shows over the activity (until an intent brings the app back).</summary>
        public static bool BrowserOpen { get; set; }

        /// <summary>PKCS#12 archives handed to the system certificate installer.</summary>
        public static List<byte[]> InstalledCertificates { get; } = new List<byte[]>();

        /// <summary>Runtime permissions the app was granted (kept while the process runs).</summary>
        public static HashSet<string> GrantedPermissions { get; } = new HashSet<string>();

        /// <summary>Alarms set on the alarm service, not yet fired or cancelled.</summary>
        public static List<Alarm> Alarms { get; } = new List<Alarm>();

        /// <summary>Notifications posted and not yet tapped or cancelled.</summary>
        public static List<Notification> Notifications { get; } = new List<Notification>();

        /// <summary>Fires the alarm with this id (its request code) now; false if none is set.</summary>
        public static bool FireAlarm(int id)
        {
            Alarm alarm;
            lock (Alarms)
            {
                alarm = Alarms.Find(a => a.Id == id);
                if (alarm == null) return false;
                Alarms.Remove(alarm);
            }
            alarm.Operation.Send();
            return true;
        }

        /// <summary>Taps posted notification ID: sends its content intent; false if none is posted.</summary>
        public static bool TapNotification(int id)
        {
            Notification n;
            lock (Notifications)
            {
                n = Notifications.Find(x => x.Id == id);
                if (n == null) return false;
                if (n.AutoCancel) Notifications.Remove(n);
            }
            n.ContentIntent?.Send();
            return true;
        }

        public static void Post(System.Action action)
        {
            lock (queue)
            {
                queue.Enqueue(action);
                Monitor.PulseAll(queue);
            }
        }

        public static void RunPending()
        {
            while (true)
            {
                System.Action next;
                lock (queue)
                {
                    if (queue.Count == 0) return;
                    next = queue.Dequeue();
                }
                next();
            }
        }

        public static bool WaitForWork(int milliseconds)
        {
            lock (queue)
            {
                if (queue.Count == 0) Monitor.Wait(queue, milliseconds);
                return queue.Count > 0;
            }
        }

        public static void Create(Activity activity, Bundle state)
        {
            CurrentActivity = activity;
            activity.OnCreate(state);
        }

        public static void DeliverIntent(Activity activity, Intent intent)
        {
            BrowserOpen = false;
            activity.OnNewIntent(intent);
        }

        /// <summary>The user goes back from an open browser page: it closes and the activity resumes. False if none is open.</summary>
        public static bool CloseBrowser()
        {
            if (!BrowserOpen) return false;
            BrowserOpen = false;
            CurrentActivity.OnResume();
            return true;
        }
    }

    /// <summary>Posts continuations of awaits on the main thread back to the main-thread queue.</summary>
    internal class MainThreadContext : SynchronizationContext
    {
        public override void Post(SendOrPostCallback d, object state) => AndroidHost.Post(() => d(state));

        public override SynchronizationContext CreateCopy() => this;
    }
}
