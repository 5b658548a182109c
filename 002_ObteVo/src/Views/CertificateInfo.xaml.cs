/*
 * A page that shows one account's certificates, with a tab for the signing certificate and a tab
 * for the encryption certificate. It offers actions to revoke, delete, install and renew them. The
 * field iCert holds the certificate on display: every tab switch or revocation rebinds the page to
 * a new CustomCert built from it. Revocation runs on a thread-pool thread through a SixIoClient:
 * open, wait for the StartTls reply, send the revoke request, then clean up local storage and
 * update the UI on the main thread. Every failure path ends in HandleCertRevocationFailure.
 * Install exports the certificates that have private keys, and registers this page on App so that
 * OnCertInstalled can be called once the export finishes.
 */
using System;
using System.Collections.Generic;

using Xamarin.Forms;
using System.Security.Cryptography.X509Certificates;
using ObteVo.Service;
using ObteVo.Utils;
using System.Threading;
using ObteVo.IrpRef.Core;
using ObteVo.Data.Table;
using Xamarin.Essentials;
using ObteVo.Helpers;
using ObteVo.Data.Manager;
using ObteVo.Data.UI;
using ObteVo.IrpRef.Util;
using ObteVo.Droid;
using SBX509;

namespace ObteVo.Views
{
    public partial class CertificateInfo : ContentPage, ICommCallback
    {
        /// <summary>
        /// Tag passed to Log.D for this page's messages.
        /// </summary>
        const string TAG = "UserInfo";

        /// <summary>
        /// Static, so the platform ICertExport is resolved on first use and then shared by every
        /// instance of the page. The same holds for IUtilityHelper below.
        /// </summary>
        private static readonly Lazy<ICertExport> lazy = new Lazy<ICertExport>(()
            => DependencyService.Get<ICertExport>());

        private static readonly Lazy<IUtilityHelper> utilityLazy = new Lazy<IUtilityHelper>(()
            => DependencyService.Get<IUtilityHelper>());
        private ICertExport certExport => lazy.Value;
        private IUtilityHelper utilityHelper => utilityLazy.Value;

        /// <summary>
        /// Starts as the card's tCert and is replaced by the tab taps and after a successful
        /// revocation.
        /// </summary>
        private TCertificate iCert;
        private readonly ICertActionCallback callback;
        /// <summary>
        /// Its Certificates list is walked by install, delete and the validity check, and
        /// revocation removes entries from it.
        /// </summary>
        private CertificateCardItem accountInfo;

        public CertificateInfo(CertificateCardItem accountInfo, ICertActionCallback callback)
        {
            this.callback = callback;
            InitializeComponent();

            this.accountInfo = accountInfo;
            this.iCert = accountInfo.tCert;
            // IsCertRenewable reads iCert, so iCert must be set on the line above before this one
            // runs.
            SlRevokeView.IsVisible = iCert.canRevoke; 
            SlRenewView.IsVisible = IsCertRenewable();
            BindingContext = new CustomCert(CertHelper.CertToTelX509(iCert.certificate), iCert.id);
            CheckCertValidity();
            // Highlights the signing tab when the shown certificate is the account's signing
            // certificate; otherwise it highlights the encryption tab.
            ActivateCertTab(iCert.IsSameTCertificate(accountInfo.SigningCert));
        }

        private void CheckCertValidity()
        {
            // Copying the list to an array means later changes to it, such as a revocation
            // removing an entry, do not affect the background loop.
            TCertificate[] certs = accountInfo.Certificates.ToArray();
            ThreadPool.QueueUserWorkItem((_) =>
            {
                foreach (TCertificate item in certs)
                {
                    // Only VALID certificates are rechecked. The loop does not rebind or refresh
                    // the page, so any status change is not shown here.
                    if (item.status == CertificateStatus.VALID)
                    {
                        CertHelper.CheckAndUpdateCertStatus(item);
                    }
                }
            });
        }

        private void OnBackTapped(object sender, EventArgs e)
        {
            Navigation.PopAsync();
        }

        /// <summary>
        /// Revoke and delete share one warning popup. Which confirm button is visible decides what
        /// the confirmation does.
        /// </summary>
        private void OnRevokeTapped(object sender, EventArgs e)
        {
            BtnRevoke.Show();
            BtnDelete.Hide();
            LblWarningText.Text = SixResources.CertRevokeWarning;
            PopUpWarningView.Show();
        }

        private void OnInstallTapped(object sender, EventArgs e)
        {
            // Only certificates from secure storage that carry a private key are collected. The
            // others are logged by serial number and skipped, so the list handed on may be empty.
            List<X509Certificate2> certsToInstall = new List<X509Certificate2>();
            accountInfo.Certificates.ForEach(c =>
            {
                X509Certificate2 certificate = CertHelper.GetCertFromSecureStorageToX509(c.serialNo);
                if (certificate?.HasPrivateKey == true)
                {
                    certsToInstall.Add(certificate);
                }
                else
                {
                    ObteVo.IrpRef.Util.Log.D(TAG, "Unable to get cert from secure storage - " + c.serialNo);
                }
            });
            InstallCertificates(certsToInstall);
        }

        private async void OnRenewTapped(object sender, EventArgs e)
        {
            // The page is popped first. Renewal then starts only if the main page is a
            // NavigationPage whose root is Home; otherwise nothing further happens.
            Navigation.PopAsync();
            if (App.INSTANCE.MainPage is NavigationPage navPage)
            {
                if (navPage.RootPage is Home homePage)
                {
                    homePage.ProceedToRenewCert(iCert.uid);
                }
            }
        }

        private void OnDeleteTapped(object sender, EventArgs e)
        {
            BtnRevoke.Hide();
            BtnDelete.Show();
            LblWarningText.Text = SixResources.CertDeleteWarning;
            PopUpWarningView.Show();
        }

        private void OnRevokeCertConfirmed(object sender, EventArgs e)
        {
            PopUpWarningView.Hide();
            // Only the spinner is shown. Both buttons stay hidden until revocation reports success
            // (btnProgress) or failure (btnCloseProgressPopup).
            lbProgress.Text = "Processing your request..";
            aiProgress.Show();
            btnCloseProgressPopup.Hide();
            btnProgress.Hide();
            PopUpProgressView.Show();
            ThreadPool.QueueUserWorkItem((_) =>  RevokeCertficate());
        }

        private void OnDeleteCertConfirmed(object sender, EventArgs e)
        {
            var certs = accountInfo?.Certificates;
            // Every certificate of the account is removed from the manager, from secure storage
            // and from notifications, using its id and serial number. After that comes the return
            // home.
            foreach (TCertificate item in certs)
            {
                CertificateManager.Instance.RemoveCert(item.id);
                SecureStorage.Remove(item.serialNo);
                NotificationManager.RemoveNotificationForCertificate(item.serialNo);
            }
            GoToHomePage();
        }

        private void OnClosePopupTapped(object sender, EventArgs e)
        {
            PopUpWarningView.Hide();
        }

        private void HideProgressPopup(object sender, EventArgs e)
        {
            PopUpProgressView.Hide();
        }

        /// <summary>
        /// The parameters default to null so this can serve both as an event handler and as a
        /// direct call. If the root page is not Home, it only logs, and the page stays open.
        /// </summary>
        private void GoToHomePage(object sender = null, EventArgs e = null)
        {
            if (App.INSTANCE.MainPage is NavigationPage navPage && navPage.RootPage is Home homePage)
            {
                Device.InvokeOnMainThreadAsync(() =>
                {
                    PopUpWarningView.Hide();
                    PopUpProgressView.Show();
                    // Passes the email to the owner so that it can drop the account's card before
                    // this page is popped.
                    callback?.OnCertDeleted(iCert.email);
                    Navigation.PopAsync();
                });
            }
            else
            {
                Log.D(TAG, "root nav page is not home, cannot navigate back to certificates home page!");
            }
        }

        private void OnViewSignCertTapped(object sender, EventArgs e)
        {
            // A toast is shown when the account has no signing certificate. Otherwise the page
            // switches to it. The revoke and renew views keep the visibility computed in the
            // constructor.
            if (accountInfo.SigningCert == null)
            {
                utilityHelper.DisplayToast(SixResources.ErrValidSignCertNotFound);
                return;
            }
            
            iCert = accountInfo.SigningCert;
            ActivateCertTab(true);
            BindingContext = new CustomCert(CertHelper.CertToTelX509(iCert.certificate), iCert.id);
        }

        private void OnViewEncryptCertTapped(object sender, EventArgs e)
        {
            // Mirrors the signing tab, but uses the account's encryption certificate.
            if (accountInfo.EncryptionCert == null)
            {
                utilityHelper.DisplayToast(SixResources.ErrValidEncCertNotFound);
                return;
            }
            
            iCert = accountInfo.EncryptionCert;
            ActivateCertTab(false);
            BindingContext = new CustomCert(CertHelper.CertToTelX509(iCert.certificate), iCert.id);
        }

        internal void OnCertInstalled(bool isSuccess)
        {
            // Clears the reference set by InstallCertificates and deletes the export directory.
            // Only success is reported to the user.
            App.INSTANCE.certInfoPage = null;
            certExport?.DeleteDir();
            if (isSuccess)
            {
                utilityHelper.DisplayToast(SixResources.AlertCerInstallSuccess);
            }
        }

        #region Private Methods 
        private void RevokeCertficate()
        {
            // Without a stored certificate that holds a private key, no client is opened and the
            // error message is shown straight away.
            TElX509Certificate certificate = CertHelper.GetCertFromSecureStorage(iCert.serialNo);
            if(certificate?.PrivateKeyExists == true)
            {
                SixIoClient ioClient = new SixIoClient(certificate, this);
                ioClient.Open(iCert.uid);
                ioClient.StartTlsResponse += (bool isSuccess) =>
                {
                    if (isSuccess)
                    {
                        // After TLS succeeds, the revoke request is sent with the uid, the
                        // creation date and a fixed reason.
                        ioClient.RevokeCertificate(iCert.uid, iCert.createdDate, "Revoked by user");
                    }
                    else
                    {
                        ioClient.Close();
                        HandleCertRevocationFailure();
                    }
                };

                ioClient.RevokeCertificateResponse += (msg, isSuccess) =>
                {
                    if (isSuccess)
                    {
                        ioClient.Close();
                        // The same local cleanup as delete, but only for the revoked certificate,
                        // which is then also dropped from the card's list.
                        SecureStorage.Remove(iCert.serialNo);
                        CertificateManager.Instance.RemoveCert(iCert.id);
                        NotificationManager.RemoveNotificationForCertificate(iCert.serialNo);
                        accountInfo.Certificates.Remove(iCert);
                        // The account's last certificate stays shown until OK takes the card away.
                        if (accountInfo.Certificates.Count > 0)
                            iCert = CertHelper.GetDisplayCert(accountInfo);
                        // UI changes are queued on the main thread because this handler runs off
                        // it.
                        Device.InvokeOnMainThreadAsync(() =>
                        {
                            aiProgress.Hide();
                            btnProgress.Show();
                            lbProgress.Text = SixResources.CertRevokeSuccessMsg;
                            // If the list became empty, iCert still holds the revoked certificate,
                            // so the tab and the binding show it.
                            ActivateCertTab(iCert.IsSameTCertificate(accountInfo.SigningCert));
                            BindingContext = new CustomCert(CertHelper.CertToTelX509(iCert.certificate), iCert.id);
                        });
                    }
                    else
                    {
                        ioClient.Close();
                        HandleCertRevocationFailure();
                    }
                };
            }
            else
            {
                HandleCertRevocationFailure();
            }
        }

        private void HandleCertRevocationFailure()
        {
            // Reached on a TLS failure, a revoke failure, a missing private key or an error from
            // UpdateStatus. The error text and a close button replace the spinner.
            Device.InvokeOnMainThreadAsync(() =>
            {
                aiProgress.Hide();
                btnCloseProgressPopup.Show();
                lbProgress.Text = SixResources.CertRevokeErrorMsg;
            });
        }

        /// <summary>
        /// Example: a VALID certificate with 20 remaining days and a 30-day renewal period gives
        /// true; with 45 remaining days it gives false. Any status other than VALID gives true.
        /// </summary>
        private bool IsCertRenewable() => iCert.status == CertificateStatus.VALID ? iCert.remainingDays <= iCert.renewalPeriod : true;

        // Implemented for ICommCallback
        public void UpdateStatus(string msg, bool isError = false)
        {
            // Messages that are not errors are ignored, and the message text itself is never used.
            if (isError)
            {
                HandleCertRevocationFailure();
            }
        }

        private void InstallCertificates(List<X509Certificate2> certsToInstall)
        {
            // Lets OnCertInstalled be reached once the export completes; that method clears this
            // reference again.
            App.INSTANCE.certInfoPage = this;
            certExport.ExportCertificateArchive(certsToInstall, accountInfo.Email);
        }

        private void ActivateCertTab(bool isSigningCert)
        {
            // The active tab gets the SixBlue background and white text. The other tab goes
            // transparent with Lbl text, with colors resolved by name.
            if (isSigningCert)
            {
                frSignCert.BackgroundColor = Extensions.ToColor("SixBlue");
                lbSignCertTitle.TextColor = Color.White;
                frEncryptCert.BackgroundColor = Color.Transparent;
                lbEncryptCertTitle.TextColor = Extensions.ToColor("Lbl");
            }
            else
            {
                frSignCert.BackgroundColor = Color.Transparent;
                lbSignCertTitle.TextColor = Extensions.ToColor("Lbl");
                frEncryptCert.BackgroundColor = Extensions.ToColor("SixBlue");
                lbEncryptCertTitle.TextColor = Color.White;
            }
        }
        #endregion
    }
}
