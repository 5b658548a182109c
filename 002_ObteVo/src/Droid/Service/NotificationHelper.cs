/*
 * Keeps certificate renewal reminders on Android in step with stored certificates. Each reminder
 * is a TNotification row in NotificationDbManager plus an alarm from AndroidNotificationAssistant
 * keyed by the row's id, so removal cancels by id first and then deletes rows.
 * SchedulePendingNotification clears every reminder for the certificate's uid, then inserts and
 * schedules one reminder per renewal date. CheckNotificationsForExistingCerts reschedules only
 * when the stored serial number differs or no alarm is scheduled.
 */
using System;
using System.Collections.Generic;
using ObteVo.Data.Manager;
using ObteVo.Data.Table;
using ObteVo.Service;
using ObteVo.Utils;
using ObteVo.Droid.Helper;
using ObteVo.IrpRef.Util;

namespace ObteVo.Droid.Service
{
    public class NotificationHelper : INotificationHelper
    {
        const string TAG = "NotificationHelper";

         public NotificationHelper()
        {
        }

        public void CheckNotificationsForExistingCerts(List<TCertificate> certs)
        {
            MainActivity ctx = MainActivity.Instance;
            certs.ForEach(c =>
            {
                // Only one stored row per uid is compared. A matching serial number with its alarm
                // still scheduled means nothing to do; the return ends only this certificate's
                // iteration.
                TNotification? n = NotificationDbManager.Instance.GetOneByUid(c.uid);
                if (n != null && c.serialNo.Equals(n.serialNo) && AndroidNotificationAssistant.IsNotificationScheduled(n.id, ctx))
                {
                    Log.D(TAG, "Notification is already scheduled for " + c.uid);
                    return;
                }
                SchedulePendingNotification(c);
            }
            );
        }

        public void ReadPN()
        {
            var l = NotificationDbManager.Instance.GetAll();
            l?.ForEach(n =>
            {
                Log.D(TAG, n.ToString());
            });
        }

        public void RemoveNotificationForUser(string uid)
        {
            // Alarms are cancelled before the rows are deleted, because cancelling needs each
            // row's id.
            var list = NotificationDbManager.Instance.GetByUid(uid);
            if (list.IsNotNullNorEmpty())
            {
                RemoveScheduledNotifications(list);
                NotificationDbManager.Instance.RemoveByUid(uid);
            }
        }

        public void RemoveNotificationForCertificate(string serialNo)
        {
            var list = NotificationDbManager.Instance.GetBySerialNo(serialNo);
            RemoveScheduledNotifications(list);
            if (list.IsNotNullNorEmpty())
            {
                RemoveScheduledNotifications(list);
                NotificationDbManager.Instance.RemoveBySerialNo(serialNo);
            }
        }

        public void ScheduleNotification(TCertificate cert)
        {
            SchedulePendingNotification(cert);
        }

        void SchedulePendingNotification(TCertificate iCert)
        {
            // The message is built once from the expiry date and shared by every reminder for this
            // certificate.
            var arrRenewalDates = iCert.GetRenewalDates(); 
            DateTime expiryDate = iCert.validityTime.ToDateTime();
            string message = String.Format(SixResources.StRenewInfo, expiryDate.ToString("dd MMM yyyy HH:mm"));
            MainActivity ctx = MainActivity.Instance;
            // Clears the uid's reminders even when there are no renewal dates, so a certificate
            // without dates ends with none scheduled.
            RemoveNotificationForUser(iCert.uid);
            if (arrRenewalDates == null) return;
            
            arrRenewalDates.ForEach(targetDate =>
            {
                // Random id, used to find the row again after it is inserted.
                string notificationId = Guid.NewGuid().ToString();
                TNotification n = new TNotification()
                {
                    uid = iCert.uid,
                    notificationId = notificationId,
                    serialNo = iCert.serialNo,
                    message = message,
                    triggerTime = targetDate.ToUnixTimestamp()
                };
                // A new object has no database id yet, so it is inserted and reread by
                // notificationId to learn the id the database assigned; the alarm is keyed by that
                // id.
                if (n.id <= 0)
                {
                    n.Insert();
                    // need to query n by notification Id to get its new id
                    TNotification? dbUpdatedN = NotificationDbManager.Instance.GetByNotificationId(notificationId);
                    n.id = dbUpdatedN.id;
                }
                AndroidNotificationAssistant.ScheduleNotification(ctx, n);
            }
            );
        }
        
        private void RemoveScheduledNotifications(List<TNotification> nList)
        {
            nList?.ForEach(n =>
            {
                RemoveScheduledNotification(n.id);
            });
        }

        private void RemoveScheduledNotification(int id)
        {
           AndroidNotificationAssistant.CancelNotification(id, MainActivity.Instance);
        }
    }
}
