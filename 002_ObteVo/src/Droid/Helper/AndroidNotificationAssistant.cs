using ObteVo.Data.Table;

namespace ObteVo.Droid.Helper
{
    /// <summary>
    /// The reminder alarms. Not yet on the alarm service: nothing is scheduled, so no reminder
    /// shows (the renewal reminders' own work).
    /// </summary>
    public static class AndroidNotificationAssistant
    {
        public static bool IsNotificationScheduled(int id, MainActivity ctx) => false;

        public static void ScheduleNotification(MainActivity ctx, TNotification n)
        {
        }

        public static void CancelNotification(int id, MainActivity ctx)
        {
        }
    }
}
