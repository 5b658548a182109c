/*
 * Shows saved certificates as swipeable cards, one card per email address, each holding the
 * certificates for that address. On construction it loads the stored certificates from
 * CertificateManager into the observable certs collection bound to the card view, then starts a
 * background status check. Afterwards, the Home tab page and the detail page, which gets this page
 * as its callback, push additions, updates, status changes and deletions into that same
 * collection. Changes inside a card are followed by UpdateCardItem so the card redraws. The page
 * switches between the card view and an empty placeholder as the collection empties or fills.
 */
using PanCardView.EventArgs;
using ObteVo.Data.UI;
using ObteVo.Data.Manager;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Threading;
using Xamarin.Essentials;
using Xamarin.Forms.Xaml;
using ObteVo.Data.Table;
using ObteVo.IrpRef.Util;
using System.Linq;
using ObteVo.Utils;
using ObteVo.Helpers;
using Xamarin.Forms;
using System;
using ObteVo.Views;
namespace ObteVo.Views
{
    public partial class CertificatesHome : ContentPage, ICertActionCallback
    {
        /// <summary>
        /// The card view follows adds and removes on this collection by itself, but changes to a
        /// card's certificates only show after UpdateCardItem on that card.
        /// </summary>
        private readonly ObservableCollection<CertificateCardItem> certs = new ObservableCollection<CertificateCardItem>();

        public CertificatesHome()
        {
            InitializeComponent();
            BindingContext = this;
            this.cvCertificates.ItemsSource = this.certs;
            this.FetchCerts();
            // The status check runs on a thread-pool thread, so the constructor returns without
            // waiting for it.
            this.CheckCertStatus();

        }

        protected override void OnAppearing()
        {
            base.OnAppearing();
        }

        private void OnAddNewCertTapped(object sender, EventArgs e)
        {
            if (Parent is Home homePage)
            {
                homePage.GoToAddCert();
            }
        }

        private void FetchCerts()
        {
            List<TCertificate> certificates = CertificateManager.Instance.GetAll();
            this.slInitializing.Hide();


            if (certificates.IsNotNullNorEmpty())
            {
                this.cvCertificates.Show();

                foreach (TCertificate cert in certificates)
                {
                    // Groups by email: two stored certificates for one address and one for another
                    // give two cards, the first holding both certificates.
                    CertificateCardItem cardViewItem = this.certs.FirstOrDefault((cv) => cv.Email == cert.email);

                    if (cardViewItem == null)
                    {
                        cardViewItem = new CertificateCardItem();
                        cardViewItem.Name = cert.name;
                        cardViewItem.Email = cert.email;
                        this.certs.Add(cardViewItem);
                    }

                    cardViewItem.Certificates.Add(cert);
                }
            }

            if (this.certs.IsNullOrEmpty())
            {
                this.cvCertificates.Hide();
                this.slEmptyPlaceholder.Show();
            }
            else
            {
                foreach (var card in this.certs)
                {
                    // Each card refreshes once, after all of its certificates are attached.
                    card.UpdateCardItem();
                }
            }
        }


        private void CheckCertStatus()
        {
            ThreadPool.QueueUserWorkItem(_ =>
            {
                CertHelper.CheckAndUpdateCertStatus();
            });
        }

        public void AddItems(List<TCertificate> certs)
        {
            if (certs.IsNotNullNorEmpty())
            {
                this.AddItem(certs);
            }
        }

        public CertificateCardItem AddItem(List<TCertificate> certsToAdd)
        {
            // empty state is there, show now
            if (this.certs.IsNullOrEmpty())
            {
                this.cvCertificates.Show();
                this.slEmptyPlaceholder.Hide();
            }

            // Precondition: certsToAdd has at least one entry, because index 0 is read; AddItems
            // checks this and ShowCertInfo always passes one.
            var emailId = certsToAdd[0].email;
            var existing = certs?.FirstOrDefault((c) => c.tCert?.email == emailId);

            // Every certificate in the list joins the single card found, or created from the first
            // entry, for the first entry's email; IsSameTCertificate keeps duplicates off it.
            foreach (var iCert in certsToAdd)
            {
                if (existing == null)
                {
                    existing = iCert.ToCardItem();
                    this.certs.Add(existing);
                }

                var aCert = existing.Certificates.FirstOrDefault((c) => c.IsSameTCertificate(iCert));
                if (aCert == null)
                {
                    existing.Certificates.Add(iCert);
                }
            }

            existing.UpdateCardItem();
            // Selects the card that was just added or updated.
            this.cvCertificates.SelectedIndex = this.certs.IndexOf(existing);
            return existing;
        }

        private void CardSelected(object sender, System.EventArgs args)
        {
            var card = this.cvCertificates.SelectedItem as CertificateCardItem;
            // Passes this page along so the detail page can report deletions and updates back to
            // it.
            Navigation.PushAsync(new CertificateInfo(card, this));
        }

        public void ShowCertInfo(TCertificate cert)
        {
            List<TCertificate> newCerts = new List<TCertificate>
            {
                cert
            };

            CertificateCardItem card = this.AddItem(newCerts);
            Navigation.PushAsync(new CertificateInfo(card, this));
        }

        public void OnCertDeleted(string emailId)
        {
            // Removes the whole card with every certificate it holds for that email; an unknown
            // email changes nothing.
            var cardToDelete = certs.FirstOrDefault((CertificateCardItem c) => c.Email == emailId);

            if(cardToDelete != null)
            {
                certs.Remove(cardToDelete);

                if (certs.IsNullOrEmpty())
                {
                    this.cvCertificates.Hide();
                    this.slEmptyPlaceholder.Show();
                }
            }
        }

        public void OnCertUpdated(TCertificate cert)
        {
            // Updates this certificate on the card for its email; the card's other certificates
            // stay.
            var card = certs.FirstOrDefault(c => c.tCert?.email == cert.email);
            if (card == null)
            {
                return;
            }
            // RemoveAll then Add replaces a stored copy of the same certificate, or simply appends
            // it when none matched; either way it ends up last in the list.
            card.Certificates.RemoveAll(c => c.IsSameTCertificate(cert));
            card.Certificates.Add(cert);
            card.UpdateCardItem();
        }

        internal void UpdateCertCardStatus(TCertificate cert, CertStatus status)
        {
            var card = certs.FirstOrDefault(c => c.tCert?.email == cert.email);
            if (card == null || card.Certificates?.Count == 0)
            {
                return;
            }
           
            // Matches on serial number plus validity time, and redraws only when the stored
            // integer status really changes, so repeated reports of the same status do nothing.
            var aCert = card.Certificates.FirstOrDefault(c => cert.serialNo.Equals(c.serialNo) && c.validityTime == cert.validityTime);
            if (aCert != null && aCert.status != status.IntVal())
            {
                Log.D(nameof(UpdateCertCardStatus), $"{aCert}");
                aCert.status = status.IntVal();
                card.UpdateCardItem();
            }
        }

        internal string GetValidSigningCertSerialNo(string emailId)
        {
            // Yields null when no card for this email has a signing certificate whose validity is
            // VALID or READYTORENEW.
            var card = certs?.FirstOrDefault(c => c.Email == emailId && c.SigningCert != null && (c.SigningCert.validityStatus == ValidityStatus.VALID || c.SigningCert.validityStatus == ValidityStatus.READYTORENEW) );
            return card?.SigningCert.serialNo;
        }
    }
}
