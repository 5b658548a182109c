/*
 * Backs a certificate card that is bound to the UI. UpdateCardItem asks CertHelper.GetDisplayCert
 * for the certificate to show and copies its fields into properties that raise PropertyChanged. It
 * then keeps that certificate in tCert. UpdateStatus later writes a new status into tCert and,
 * through UpdateInfo and UpdateValColor, changes both tCert and the bound properties so they stay
 * in step. BaseViewModel supplies the change notification.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using ObteVo.Data.Manager;
using ObteVo.Data.Table;
using ObteVo.Helpers;
using ObteVo.Utils;
using Xamarin.Forms;

namespace ObteVo.Data.UI
{
    public class CertificateCardItem : BaseViewModel
    {
        #region BindingProperty

        string _organization;
        public string Organization
        {
            get { return _organization; }
            set { _organization = value; OnPropertyChanged("Organization"); }
        }

        string _name;
        public string Name
        {
            get { return _name; }
            set { _name = value; OnPropertyChanged("Name"); }
        }

        string _email;
        public string Email
        {
            get { return _email; }
            set { _email = value; OnPropertyChanged("Email"); }
        }

        string _certProvider;
        public string CertProvider
        {
            get { return _certProvider; }
            set { _certProvider = value; OnPropertyChanged("CertProvider"); }
        }

        string _validUpto;
        public string ValidUpto
        {
            get { return _validUpto; }
            set { _validUpto = value; OnPropertyChanged("ValidUpto"); }
        }

        string _validityInfo;
        public string ValidityInfo
        {
            get { return _validityInfo; }
            set { _validityInfo = value; OnPropertyChanged("ValidityInfo"); }
        }

        System.Drawing.Color _validityColor;
        public System.Drawing.Color ValidityColor
        {
            get { return _validityColor; }
            set { _validityColor = value; OnPropertyChanged("ValidityColor"); }
        }

        ObteVo.Data.Table.ValidityStatus _validityStatus;
        public ObteVo.Data.Table.ValidityStatus ValidityStatus
        {
            get { return _validityStatus; }
            set { _validityStatus = value; OnPropertyChanged("ValidityStatus"); }
        }

        /// <summary>
        /// Starts as an empty list, so reading Certificates gives no null unless a caller assigns
        /// one.
        /// </summary>
        List<TCertificate> _certificates = new List<TCertificate>();
        public List<TCertificate> Certificates
        {
            get { return _certificates; }
            set { _certificates = value; OnPropertyChanged("Certificates"); }
        }
        #endregion
        public TCertificate SigningCert;
        public TCertificate EncryptionCert;

        /// <summary>
        /// Set only by UpdateCardItem. UpdateInfo, UpdateValColor and UpdateStatus write through
        /// it, so UpdateCardItem must run before any of them.
        /// </summary>
        public TCertificate tCert;

        public void UpdateCardItem()
        {
            var ct = CertHelper.GetDisplayCert(this);

            // A null or empty organization is shown as the text "Certificate".
            Organization = string.IsNullOrEmpty(ct.organization) ? "Certificate" : ct.organization;
            Name = ct.name;
            Email = ct.email;
            CertProvider = ct.certProvider;
            ValidUpto = ct.validUpto;
            ValidityInfo = ct.validityInfo;
            // Converts the Xamarin.Forms color held by TCertificate to the System.Drawing type
            // this property exposes.
            ValidityColor = (System.Drawing.Color)ct.validityColor;
            ValidityStatus = ct.validityStatus;
            tCert = ct;
        }

        private void UpdateInfo(string vInfo)
        {
            tCert.validityInfo = vInfo;
            ValidityInfo = vInfo;
        }

        /// <summary>
        /// Converts the color back to Xamarin.Forms so tCert keeps the same color that the card
        /// binds to.
        /// </summary>
        private void UpdateValColor(System.Drawing.Color c)
        {
            (ValidityColor) = c;
            tCert.validityColor = (Xamarin.Forms.Color)c;
        }

        /// <summary>
        /// The status is always stored as its int value. NONE changes only that value and leaves
        /// the color and text as they were. Any other status sets the expired color, but only
        /// REVOKED and EXPIRED replace the text.
        /// </summary>
        internal void UpdateStatus(CertStatus status)
        {
            tCert.status = status.IntVal();
            if (status != CertStatus.NONE)
            {
                UpdateValColor((System.Drawing.Color)("CertExpired").ToColor());
                if (status == CertStatus.REVOKED)
                {
                    UpdateInfo($"Revoked");
                }
                else if (status == CertStatus.EXPIRED)
                {
                    var expiry = tCert.validityTime.ToDateTime();
                    // The int cast truncates toward zero. An expiry 2.7 days ago gives TotalDays
                    // of -2.7, which becomes -2, so the text reads "Expired 2 days ago".
                    var remainingDays = (int)(expiry.Subtract(System.DateTime.Now).TotalDays);
                    UpdateInfo($"Expired {Math.Abs(remainingDays)} days ago");
                }
            }
        }
    }

    public class BaseViewModel : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// When no name is passed, CallerMemberName fills in the calling member. The properties
        /// above pass their names explicitly.
        /// </summary>
        protected virtual void OnPropertyChanged(
        [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Compares with the default equality comparer for T. An equal value returns false and
        /// raises no event. Otherwise the value is stored, PropertyChanged is raised, and the
        /// method returns true.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value,
                [System.Runtime.CompilerServices.CallerMemberName] string propertyName = null)
        {
            if (EqualityComparer<T>.Default.Equals(storage, value))
            {
                return false;
            }

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
