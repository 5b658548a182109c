/*
 * Schedules, checks and cancels exact alarms that broadcast to NotificationReceiver. Each pending
 * intent is identified by the notification id as its request code and by the receiver class. That
 * is why the check and the cancel can rebuild a bare intent and, with NoCreate, get the one
 * scheduled earlier, or null when none exists.
 */
using Android.App;
using Android.Content;
using ObteVo.Utils;
using ObteVo.Data.Table;

namespace ObteVo.Droid.Helper
{
    /// <summary>
    /// Renewal reminders on the alarm service: one alarm per notification row, its request code the
    /// row's id. The alarm broadcasts to NotificationReceiver with the row's message and the
    /// certificate's uid and serial number.
    /// </summary>
    public static class AndroidNotificationAssistant
    {
        public static bool IsNotificationScheduled(int id, MainActivity ctx)
        {
            return GetAlarmIntent(ctx, id, new Intent(ctx, typeof(NotificationReceiver)), PendingIntentFlags.NoCreate) != null;
        }

        public static void ScheduleNotification(MainActivity ctx, TNotification n)
        {
            var intent = new Intent(ctx, typeof(NotificationReceiver));
            intent.PutExtra(Config.KEY_NOTIFICATION_ID, n.id);
            intent.PutExtra(Config.KEY_NOTIFICATION_CONTENT, n.message);
            intent.PutExtra(Config.KEY_NOTIFICATION_EMAIL, n.uid);
            intent.PutExtra(Config.KEY_NOTIFICATION_SERIAL_NO, n.serialNo);
            // UpdateCurrent puts this row's extras into any pending intent already held under the
            // same id.
            var pendingIntent = GetAlarmIntent(ctx, n.id, intent, PendingIntentFlags.UpdateCurrent);
            // triggerTime is wall-clock milliseconds; the alarm wakes the device and may fire
            // while it is idle.
            GetAlarmManager(ctx).SetExactAndAllowWhileIdle(AlarmType.RtcWakeup, n.triggerTime, pendingIntent);
        }

        public static void CancelNotification(int id, MainActivity ctx)
        {
            var pendingIntent = GetAlarmIntent(ctx, id, new Intent(ctx, typeof(NotificationReceiver)), PendingIntentFlags.NoCreate);
            if (pendingIntent != null)
            {
                GetAlarmManager(ctx).Cancel(pendingIntent);
                // Cancelling the pending intent as well makes a later NoCreate lookup return null.
                pendingIntent.Cancel();
            }
        }

        static PendingIntent GetAlarmIntent(Context ctx, int id, Intent intent, PendingIntentFlags flags)
        {
            // Immutable is added to whatever flags the caller passes.
            return PendingIntent.GetBroadcast(ctx, id, intent, flags | PendingIntentFlags.Immutable);
        }

        static AlarmManager GetAlarmManager(Context ctx)
        {
            return (AlarmManager)ctx.GetSystemService(Context.AlarmService);
        }
    }
}
