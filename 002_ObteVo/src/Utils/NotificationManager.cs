/*
 * Static front for the platform notification helper, which is resolved through DependencyService
 * on every call. The startup check and renew handling run on thread-pool threads. Existing
 * certificates are reduced to one per user id before their notifications are checked. A renew tap
 * either reschedules for a newer valid certificate of the same user or opens the certificate
 * screen on the main thread, and the removal and scheduling calls pass straight through.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ObteVo.Data.Manager;
using ObteVo.Data.Table;
using ObteVo.Helpers;
using ObteVo.IrpRef.Util;
using ObteVo.Service;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ObteVo.Utils
{
    public static class NotificationManager
    {
        const string TAG = nameof(NotificationManager);

        public static void CheckNotificationForExistingCerts()
        {
            // Certificates are read on the calling thread; only the de-duplication and the helper
            // call run on the pool thread.
            var certs = CertificateManager.Instance.GetAll();
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var uniqueCerts = new List<TCertificate>();
                certs.ForEach(c =>
                {
                    // Keeps one certificate per uid, the one with the most remaining days; on a
                    // tie the first one seen stays.
                    var cExisting = uniqueCerts.FirstOrDefault(i => i.uid == c.uid);
                    if (cExisting == null)
                        uniqueCerts.Add(c);
                    else if (cExisting.remainingDays < c.remainingDays)
                    {
                        uniqueCerts.Remove(cExisting);
                        uniqueCerts.Add(c);
                    }
                });
                GetNHelper().CheckNotificationsForExistingCerts(uniqueCerts);
            });
        }

        public static void HandleRenewNotification(string uid, string serialNo)
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                var notificationHelper = GetNHelper();
                TCertificate iCert = CertificateManager.Instance.GetCertificateBySerialNo(serialNo);
                // No stored certificate has this serial, so its pending notification is dropped
                // and nothing is shown.
                if (iCert == null)
                {
                    notificationHelper.RemoveNotificationForCertificate(serialNo);
                    Log.D(TAG, "Pending notification removed for orphan cert removed: " + uid + " " + serialNo);
                    return;
                }
                var certs = CertificateManager.Instance.GetOtherCertsByUid(uid, serialNo);
                var validity = Xamarin.Forms.DependencyService.Get<ICertValidityHelper>();
                foreach (TCertificate c in certs)
                {
                    if (c != null)
                    {
                        var cert = CertHelper.GetCertFromSecureStorageToX509(c.serialNo);
                        // Another certificate of the same user that lasts longer and passes the
                        // validity check means renewal already happened, so its notification is
                        // scheduled and the renew screen is skipped.
                        if (c.remainingDays > iCert.remainingDays && validity.IsCertValid(cert, c.uid, c.renewalPeriod))
                        {
                            Log.D(TAG, "Cert has already been renewed. Rescheduling notification: " + uid);
                            notificationHelper.ScheduleNotification(c);
                            return;
                        }
                    }
                }

                Log.D(TAG, "Proceeding to renew cert: " + uid);
                // The certificate screen is UI work, so it is posted to the main thread from the
                // pool thread.
                Device.BeginInvokeOnMainThread(() =>
                {
                    App.INSTANCE.ShowCertInfo(iCert);
                });
            });
        }

        public static void ReadPN()
        {
            GetNHelper().ReadPN();
        }

        public static void RemoveNotificationForUser(string uid)
        {
            GetNHelper().RemoveNotificationForUser(uid);
        }

        public static void RemoveNotificationForCertificate(string serialNo)
        {
            GetNHelper().RemoveNotificationForCertificate(serialNo);
        }

        public static void SchedulePN(TCertificate cert)
        {
            // Certificates without a uid are not scheduled.
            if (cert != null && cert.uid.IsNotNullNorEmpty())
            {
                GetNHelper().ScheduleNotification(cert);
            }
        }
        static INotificationHelper GetNHelper()
        {
            return DependencyService.Get<INotificationHelper>();
        }
    }
}
