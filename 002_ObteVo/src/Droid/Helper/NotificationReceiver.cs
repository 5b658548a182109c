/*
 * Turns a fired reminder broadcast into a system notification. It reads the id, message, email and
 * serial number from the broadcast, and creates the channel on Android 8 and later. It then
 * attaches a tap action that reopens MainActivity, whose HandleIntent passes the email and serial
 * number to NotificationManager.HandleRenewNotification.
 */
using Android.App;
using Android.Content;
using ObteVo.Utils;
using Android.OS;

namespace ObteVo.Droid.Helper
{
    /// <summary>
    /// Fired by a reminder alarm: posts the reminder with the row's message. Tapping it opens
    /// MainActivity with the certificate's uid and serial number.
    /// </summary>
    public class NotificationReceiver : BroadcastReceiver
    {
        public override void OnReceive(Context context, Intent intent)
        {
            // The id (0 when the extra is missing) is both the tap action's request code and the
            // notification id. Each reminder id therefore gets its own tap target, and a reminder
            // with the same id replaces the earlier notification.
            int id = intent.GetIntExtra(Config.KEY_NOTIFICATION_ID, 0);
            // Fully qualified because ObteVo.Utils, imported above, has its own
            // NotificationManager.
            var manager = (Android.App.NotificationManager)context.GetSystemService(Context.NotificationService);
            if (Build.VERSION.SdkInt >= BuildVersionCodes.O)
            {
                manager.CreateNotificationChannel(new NotificationChannel(Config.NOTIFICATION_CHANNEL_ID, Config.NOTIFICATION_CHANNEL_NAME, NotificationImportance.High));
            }

            var openIntent = new Intent(context, typeof(MainActivity));
            // With SingleTop and ClearTop, a running MainActivity gets the tap through OnNewIntent
            // instead of a second instance being created.
            openIntent.SetFlags(ActivityFlags.SingleTop | ActivityFlags.ClearTop);
            openIntent.PutExtra(Config.KEY_NOTIFICATION_EMAIL, intent.GetStringExtra(Config.KEY_NOTIFICATION_EMAIL));
            openIntent.PutExtra(Config.KEY_NOTIFICATION_SERIAL_NO, intent.GetStringExtra(Config.KEY_NOTIFICATION_SERIAL_NO));
            var contentIntent = PendingIntent.GetActivity(context, id, openIntent, PendingIntentFlags.UpdateCurrent | PendingIntentFlags.Immutable);

            var notification = new Notification.Builder(context, Config.NOTIFICATION_CHANNEL_ID)
                .SetContentTitle(Config.NOTIFICATION_CHANNEL_NAME)
                .SetContentText(intent.GetStringExtra(Config.KEY_NOTIFICATION_CONTENT))
                .SetSmallIcon(global::Android.Resource.Drawable.IcPopupReminder)
                .SetContentIntent(contentIntent)
                .SetAutoCancel(true)
                .Build();
            manager.Notify(id, notification);
        }
    }
}
