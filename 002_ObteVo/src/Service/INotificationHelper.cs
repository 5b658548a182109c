/*
 * Platform renewal-reminder scheduling: schedule one certificate, recheck existing certificates,
 * remove reminders by user or serial number, and log stored reminders.
 */
using System.Collections.Generic;
using ObteVo.Data.Table;

namespace ObteVo.Service
{
    public interface INotificationHelper
    {
        void CheckNotificationsForExistingCerts(List<TCertificate> certs);

        void RemoveNotificationForUser(string uid);

        void RemoveNotificationForCertificate(string serialNo);

        void ScheduleNotification(TCertificate cert);
        void ReadPN();
    }
}
