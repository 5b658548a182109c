// Stands in for Android's alarm service, pending intents, broadcast receivers and notification manager:
// alarms and posted notifications are kept in lists on AndroidHost; the host fires an alarm and taps a
// notification by id.
using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;

namespace Android.App
{
    [Flags]
    public enum PendingIntentFlags
    {
        OneShot = 0x40000000,
        NoCreate = 0x20000000,
        CancelCurrent = 0x10000000,
        UpdateCurrent = 0x08000000,
        Immutable = 0x04000000,
        Mutable = 0x02000000,
    }

    public class PendingIntent
    {
        static readonly List<PendingIntent> live = new List<PendingIntent>();
        readonly bool broadcast;

        PendingIntent(bool broadcast, int requestCode, Intent intent)
        {
            this.broadcast = broadcast;
            RequestCode = requestCode;
            Intent = intent;
        }

        public int RequestCode { get; }

        public Intent Intent { get; private set; }

        public static PendingIntent GetBroadcast(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => Get(true, requestCode, intent, flags);

        public static PendingIntent GetActivity(Context context, int requestCode, Intent intent, PendingIntentFlags flags) => Get(false, requestCode, intent, flags);

        /// <summary>Pending intents match by kind, request code, action, data and component (not extras).</summary>
        static PendingIntent Get(bool broadcast, int requestCode, Intent intent, PendingIntentFlags flags)
        {
            lock (live)
            {
                // Android also compares MIME type and categories; here only action, data and
                // component decide reuse.
                var found = live.FirstOrDefault(p => p.broadcast == broadcast && p.RequestCode == requestCode && p.Intent.Action == intent.Action
                    && p.Intent.DataString == intent.DataString && p.Intent.Component == intent.Component);
                if (found != null && flags.HasFlag(PendingIntentFlags.CancelCurrent))
                {
                    found.Cancel();
                    found = null;
                }
                if (found != null || flags.HasFlag(PendingIntentFlags.NoCreate))
                {
                    if (found != null && flags.HasFlag(PendingIntentFlags.UpdateCurrent)) found.Intent = intent;
                    return found;
                }
                found = new PendingIntent(broadcast, requestCode, intent);
                live.Add(found);
                return found;
            }
        }

        public void Cancel()
        {
            lock (live) live.Remove(this);
        }

        /// <summary>On the main thread: a broadcast reaches a new receiver of the intent's class, an activity
        /// intent reaches the running activity (or is shown as started).</summary>
        public void Send()
        {
            var intent = Intent;
            AndroidHost.Post(() =>
            {
                var activity = AndroidHost.CurrentActivity;
                // Activity intents reach a running activity of that type through OnNewIntent
                // whatever their flags, where Android without SingleTop would start a new
                // instance.
                if (broadcast)
                    ((BroadcastReceiver)System.Activator.CreateInstance(intent.Component)).OnReceive((Context)activity ?? new Context(), intent);
                else if (activity != null && (intent.Component == null || intent.Component.IsInstanceOfType(activity)))
                    AndroidHost.DeliverIntent(activity, intent);
                else
                    activity?.StartActivity(intent);
            });
        }
    }

    public enum AlarmType
    {
        RtcWakeup = 0,
        Rtc = 1,
        ElapsedRealtimeWakeup = 2,
        ElapsedRealtime = 3,
    }

    /// <summary>A scheduled alarm: when (Unix ms for the RTC types) and what it sends.</summary>
    public class Alarm
    {
        public AlarmType Type { get; internal set; }

        public long TriggerAtMillis { get; internal set; }

        public PendingIntent Operation { get; internal set; }

        public int Id => Operation.RequestCode;
    }

    public class AlarmManager
    {
        public void Set(AlarmType type, long triggerAtMillis, PendingIntent operation)
        {
            lock (AndroidHost.Alarms)
            {
                AndroidHost.Alarms.RemoveAll(a => a.Operation == operation);
                // The trigger time is only stored and nothing fires at it; only
                // AndroidHost.FireAlarm fires the alarm, unlike Android, which fires it when the
                // time comes.
                AndroidHost.Alarms.Add(new Alarm { Type = type, TriggerAtMillis = triggerAtMillis, Operation = operation });
            }
        }

        public void SetExact(AlarmType type, long triggerAtMillis, PendingIntent operation) => Set(type, triggerAtMillis, operation);

        public void SetExactAndAllowWhileIdle(AlarmType type, long triggerAtMillis, PendingIntent operation) => Set(type, triggerAtMillis, operation);

        public void SetAndAllowWhileIdle(AlarmType type, long triggerAtMillis, PendingIntent operation) => Set(type, triggerAtMillis, operation);

        /// <summary>
        /// Always true here, while Android 12 and later return false unless exact alarms are
        /// allowed for the app.
        /// </summary>
        public bool CanScheduleExactAlarms() => true;

        public void Cancel(PendingIntent operation)
        {
            lock (AndroidHost.Alarms) AndroidHost.Alarms.RemoveAll(a => a.Operation == operation);
        }
    }

    public enum NotificationImportance
    {
        Low = 2,
        Default = 3,
        High = 4,
    }

    public class NotificationChannel
    {
        public NotificationChannel(string id, string name, NotificationImportance importance)
        {
            Id = id;
            Name = name;
            Importance = importance;
        }

        public string Id { get; }

        public string Name { get; }

        public NotificationImportance Importance { get; }

        public string Description { get; set; }
    }

    public class Notification
    {
        public int Id { get; internal set; }

        public string ChannelId { get; private set; }

        public string ContentTitle { get; private set; }

        public string ContentText { get; private set; }

        public PendingIntent ContentIntent { get; private set; }

        public bool AutoCancel { get; private set; }

        public class Builder
        {
            readonly Notification n = new Notification();

            public Builder(Context context, string channelId)
            {
                n.ChannelId = channelId;
            }

            public Builder SetContentTitle(string title) => Do(() => n.ContentTitle = title);

            public Builder SetContentText(string text) => Do(() => n.ContentText = text);

            /// <summary>
            /// The icon is discarded, though Android requires a small icon.
            /// </summary>
            public Builder SetSmallIcon(int icon) => this;

            public Builder SetContentIntent(PendingIntent intent) => Do(() => n.ContentIntent = intent);

            public Builder SetAutoCancel(bool autoCancel) => Do(() => n.AutoCancel = autoCancel);

            public Notification Build() => n;

            Builder Do(System.Action set)
            {
                set();
                return this;
            }
        }
    }

    public class NotificationManager
    {
        public static List<NotificationChannel> Channels { get; } = new List<NotificationChannel>();

        public void CreateNotificationChannel(NotificationChannel channel)
        {
            lock (Channels)
            {
                Channels.RemoveAll(c => c.Id == channel.Id);
                Channels.Add(channel);
            }
        }

        /// <summary>Posts (or replaces) notification ID; the screen shows "notification ID TITLE: TEXT".</summary>
        public void Notify(int id, Notification notification)
        {
            // There is no check that the channel exists or that notifications are permitted, while
            // Android 8 and later drop a notification whose channel was not created.
            notification.Id = id;
            lock (AndroidHost.Notifications)
            {
                AndroidHost.Notifications.RemoveAll(n => n.Id == id);
                AndroidHost.Notifications.Add(notification);
            }
            AndroidHost.Print($"notification {id} {notification.ContentTitle}: {notification.ContentText}");
        }

        public void Cancel(int id)
        {
            lock (AndroidHost.Notifications) AndroidHost.Notifications.RemoveAll(n => n.Id == id);
        }
    }
}

namespace Android.Content
{
    public abstract class BroadcastReceiver
    {
        public abstract void OnReceive(Context context, Intent intent);
    }
}

namespace Android.OS
{
    public enum BuildVersionCodes
    {
        M = 23,
        O = 26,
        S = 31,
        Tiramisu = 33,
    }

    public static class Build
    {
        public static class VERSION
        {
            /// <summary>
            /// Fixed at API 33; Android reports the running device's level.
            /// </summary>
            public static BuildVersionCodes SdkInt => BuildVersionCodes.Tiramisu;
        }
    }
}

namespace Android
{
    /// <summary>The platform's own resources: the icon a notification shows.</summary>
    public static class Resource
    {
        public static class Drawable
        {
            public const int IcPopupReminder = 0x01080064;
        }
    }
}
