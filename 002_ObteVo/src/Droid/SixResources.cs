/*
 * Holds the English texts the app shows, as constants whose names loosely group them into
 * confirmation questions, error messages, progress statuses and a few labels. None of the values
 * is computed or localized at run time, and only StRenewInfo carries a format item to fill in.
 */
namespace ObteVo.Droid
{
    /// <summary>
    /// The app's text shown to the user: status lines, errors, warnings and notification text.
    /// </summary>
    public static class SixResources
    {
        /// <summary>
        /// Every member is a const string, so its value is copied at compile time into each
        /// assembly that uses it. After changing a text, those assemblies need rebuilding too.
        /// </summary>
        public const string AlertCerInstallSuccess = "Certificate installed on the device.";
        /// <summary>
        /// The delete and revoke warnings are phrased as yes-or-no questions. They spell out the
        /// difference: deleting leaves the certificate valid on the server, while revoking ends its
        /// use for signing and encryption.
        /// </summary>
        public const string CertDeleteWarning = "Delete this certificate from the app? It stays valid on the server and can be fetched again.";
        public const string CertRevokeErrorMsg = "The certificate could not be revoked. Please try again later.";
        public const string CertRevokeSuccessMsg = "The certificate has been revoked.";
        public const string CertRevokeWarning = "Revoke this certificate? It can no longer be used for signing or encryption.";
        public const string EnableCamera = "Allow camera access to scan the QR code.";
        public const string ErrAuthFailed = "Sign-in failed. Check your e-mail address and password.";
        public const string ErrBackupKey = "The key backup could not be stored on the server.";
        public const string ErrCertDeviceInstall = "The certificate could not be installed on the device.";
        public const string ErrCertDownloadInvalidCert = "The server sent an invalid certificate.";
        public const string ErrCertGeneric = "Certificate error";
        public const string ErrCsrDecodeFailed = "The certificate request could not be prepared.";
        public const string ErrCsrFailureGeneric = "The server did not issue a certificate for the request.";
        public const string ErrEncCertUnexpected = "No valid encryption certificate was found. Please contact your administrator.";
        public const string ErrFetchCapabilities = "The server's capabilities could not be fetched.";
        public const string ErrFetchEscrow = "The key escrow certificate could not be fetched.";
        public const string ErrGAuthCancelled = "Google sign-in was cancelled.";
        public const string ErrGAuthFailed = "Google sign-in failed.";
        /// <summary>
        /// ErrGenericUnexpected2 and ErrGenericUnexpected3 hold near-identical messages under
        /// separate names, so changing one leaves the other as it is.
        /// </summary>
        public const string ErrGenericUnexpected2 = "Something went wrong. Please try again.";
        public const string ErrGenericUnexpected3 = "An unexpected error occurred. Please try again.";
        public const string ErrGetArchive = "Your archived certificates could not be fetched.";
        public const string ErrGetCert = "The certificate could not be fetched from the server.";
        public const string ErrGetRecoverBackup = "Your key backup could not be recovered.";
        public const string ErrGetUser = "Your user details could not be fetched.";
        public const string ErrHierarchy = "The server settings for your domain could not be fetched.";
        public const string ErrInvalidEmailId = "Please enter a valid e-mail address.";
        public const string ErrInvalidOidcConfig = "The server's sign-in settings are invalid.";
        public const string ErrNoCapabilities = "The server offers no certificate services for this account.";
        public const string ErrNoEscrowRecovery = "Your earlier keys cannot be recovered.";
        public const string ErrOidcCancelled = "Sign-in was cancelled.";
        public const string ErrOidcLogin = "Sign-in failed.";
        public const string ErrOpNotSupported = "This operation is not supported by the server.";
        public const string ErrOpenSoc = "Could not connect to the certificate server.";
        public const string ErrPkMissingNewCert = "The new certificate has no private key.";
        public const string ErrPkcs12 = "The certificate archive could not be fetched.";
        public const string ErrPublishCert = "The certificate could not be published.";
        public const string ErrPutArchive = "The certificate archive could not be stored on the server.";
        public const string ErrReqTimeOut = "The server did not answer in time.";
        public const string ErrSocInter = "The connection to the server was interrupted.";
        public const string ErrUnlockPassphrase = "Wrong passphrase. Please try again.";
        public const string ErrUploadBackup = "The certificate backup could not be uploaded.";
        public const string ErrValidCertNotFound = "No valid certificate found";
        public const string ErrValidEncCertNotFound = "No valid encryption certificate found.";
        public const string ErrValidSignCertNotFound = "No valid signing certificate found.";
        public const string InvalidQr = "This QR code is not valid.";
        public const string PasscodeCopyMsg = "Passcode copied to the clipboard.";
        /// <summary>
        /// The values ending in three dots describe a step still running; StPasscode and
        /// StTitleCancel, without them, read as labels.
        /// </summary>
        public const string StAuthenticatingUser = "Signing you in...";
        public const string StConnToServer = "Connecting to the server...";
        public const string StDownloadDigiCert = "Downloading your certificate...";
        public const string StFetchingBkCert = "Fetching your backed-up certificates...";
        public const string StGAuthInfo = "Continue with Google sign-in...";
        public const string StInstallDigiCert = "Installing your certificate...";
        public const string StNoValidCertFound = "No valid certificate found, requesting a new one...";
        public const string StNoValidSigningCertFound = "No valid signing certificate found, requesting a new one...";
        public const string StPasscode = "Passcode";
        public const string StPrepareToInstall = "Preparing to install...";
        public const string StProcessing = "Processing...";
        public const string StPublishBkCert = "Publishing your certificate...";
        /// <summary>
        /// This is the only format item here. string.Format(StRenewInfo, expiry) puts the expiry
        /// text in place of {0}. string.Format with no argument throws FormatException, and showing
        /// the constant unformatted displays {0} literally.
        /// </summary>
        public const string StRenewInfo = "Your certificate expires on {0}. Tap to renew it.";
        public const string StSubmitCsr = "Submitting the certificate request...";
        public const string StTitleCancel = "Cancel";
        public const string StUnlockPassphrase = "Enter the passphrase to unlock this certificate.";
        public const string StUploadBkCert = "Uploading the certificate backup...";
    }
}
