/*
 * Tabbed root page whose first child is the certificate list and second the add-certificate page,
 * as the casts on Children[0] and Children[1] assume. It routes work between the two: new
 * certificates and detail requests go to the list tab, while renewals and auth redirects go to the
 * add tab. Between LockNavigation and ReleaseNavigation a certificate install is under way, and
 * the add tab is pinned.
 */
using System;
using System.Collections.Generic;
using ObteVo.Data.Manager;
using ObteVo.Data.Table;
using Xamarin.Forms;
using Xamarin.Forms.Xaml;
namespace ObteVo.Views
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Home : TabbedPage
    {
        private bool isCertInstallInProgress = false;

        public Home()
        {
            InitializeComponent();
            if (CertificateManager.Instance.GetCount() == 0)
            {
                // With no stored certificates the app opens on the add tab.
                CurrentPage = Children[1];
            }
        }

        protected override void OnCurrentPageChanged()
        {
            base.OnCurrentPageChanged();

            // Any tab switch during an install is undone at once; setting CurrentPage re-enters
            // this handler, which then finds the add tab current and stops.
            if (isCertInstallInProgress && CurrentPage != Children[1])
            {
                CurrentPage = Children[1];
            }
        }

        public void LockNavigation()
        {
            isCertInstallInProgress = true;
        }

        public void ReleaseNavigation()
        {
            this.isCertInstallInProgress = false;
        }

        public void GoToCertHome(TCertificate newCert)
        {
            var certHome = Children[0] as CertificatesHome;
            certHome.AddItem(new List<TCertificate>() { newCert });
            CurrentPage = certHome;
        }

        public void GoToCertHome(List<TCertificate> newCerts)
        {
            var certHome = Children[0] as CertificatesHome;
            certHome.AddItems(newCerts);
            CurrentPage = certHome;
        }

        public void GoToCertHome()
        {
            CurrentPage = Children[0];
        }

        public void GoToAddCert()
        {
            CurrentPage = Children[1];
        }

        public CertificatesHome GetCertListPage()
        {
            if (Children[0] is CertificatesHome certHome)
            {
                return certHome;
            }

            return null;
        }

        public AddCertificate GetAddCertPage()
        {
            // Unlike GetCertListPage, this returns the add page only while it is the current tab,
            // otherwise null.
            if (CurrentPage is AddCertificate addCertPage)
            {
                return addCertPage;
            }

            return null;
        }

        public void ProceedToRenewCert(string uid)
        {
            var addCertPage = Children[1] as AddCertificate;
            CurrentPage = addCertPage;
            // The add tab is made current first, then switched into renew mode for the given uid.
            addCertPage.SetViewsForRenewFlow(uid);
        }

        public void ShowCertInfo(TCertificate cert)
        {
            // For deeplinking we only want to show cert Info if the native
            // cert installation flow is complete
            if (!isCertInstallInProgress)
            {
                (Children[0] as CertificatesHome).ShowCertInfo(cert);
            }
        }

        /// <summary>
        /// Auth redirects are handed straight to the add tab, whichever tab is showing.
        /// </summary>
        internal void HandleAuthRedirection(Uri uri)
        {
            (Children[1] as AddCertificate).HandleAuthRedirection(uri);
        }

        internal string GetValidSigningCertSerialNo(string emailId)
        {
            return (Children[0] as CertificatesHome).GetValidSigningCertSerialNo(emailId);
        }
    }
}
