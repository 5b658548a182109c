/*
 * Compile-time settings shared across the app: local storage and preference keys, date formats,
 * notification extras and channel names, timeouts, and redirect URIs, client ids and scopes for
 * Google, AAD and generic OIDC sign-in. Only the two DNS fallbacks are computed at run time.
 */
namespace ObteVo.Utils
{
    internal static class Config
    {
        internal const string IOS_LOCALSERVER_URL = @"http://localhost:8787/";

        internal const string PKCS12_LOCAL_FOLDER = "lormetia_pfx";

        internal const string CONTENT_TYPE_MCONFIG = "application/x-apple-aspen-config";
        internal const string CONTENT_TYPE_TEXT = "text/html";

        internal const string URL_TOS = "https://www.vendor.example/privacy-policy-obtevo/";
        internal const string URL_PRIVACY_POLICY = "https://www.vendor.example/privacy-policy-obtevo/";
        internal const string URI_PLAYSTORE = "market://details?id=com.lormetia.obtevo";
        internal const string URL_PLAYSTORE = "https://play.google.com/store/apps/details?id=com.lormetia.obtevo";
        internal const string URI_APPSTORE = "itms-apps://itunes.apple.com/app/idYOUR_APP_STORE_ID?action=write-review";

        internal const string IRP_TEST_IP = "172.17.3.6";

        internal const string THEME_LIGHT = "Light";
        internal const string THEME_DARK = "Dark";
        /// <summary>
        /// Preference keys for the chosen theme and the stored database version.
        /// </summary>
        internal const string KEY_THEME = "AppTheme";
        internal const string KEY_DB_VERSION = "DB_VERSION";

        /// <summary>Public fallback resolvers; the setting OBTEVO_PUBLIC_DNS replaces both.</summary>
        internal static readonly string DNS_GOOGLE = System.Environment.GetEnvironmentVariable("OBTEVO_PUBLIC_DNS") ?? "8.8.8.8";
        /// <summary>
        /// Static readonly fields, so the environment variable is read once, when Config is first
        /// used; later changes in the process are ignored.
        /// </summary>
        internal static readonly string DNS_CLOUDFLARE = System.Environment.GetEnvironmentVariable("OBTEVO_PUBLIC_DNS") ?? "1.1.1.1";

        internal const string IRP_SERVICE_NAME = "irp";
        
        internal const string IRP_LEGACY_VERSION = "1.0";

        internal const string VALIDITY_DISPLAY_FORMAT = "dd MMM yyyy";
        /// <summary>
        /// Millisecond-precision format; the T is not a format specifier and is copied literally
        /// between date and time.
        /// </summary>
        internal const string CERT_DATE_FORMAT = "yyyy-MM-ddTHH:mm:ss.fff";
        internal const string DATE_FORMAT_WITHTIME = "dd MMM yyyy HH:mm:ss";

        internal const string KEY_NOTIFICATION_EMAIL = "NOTIFICATION_EMAIL";
        internal const string KEY_NOTIFICATION_SERIAL_NO = "KEY_NOTIFICATION_SERIAL_NO";
        internal const string KEY_NOTIFICATION_EXPIRY_DATE = "KEY_NOTIFICATION_EXPIRY_DATE";
        internal const string KEY_NOTIFICATION_ID = "NOTIFICATION_ID";
        internal const string KEY_NOTIFICATION_CONTENT = "NOTIFICATION_CONTENT";
        internal const string NOTIFICATION_CHANNEL_ID = "CERTIFICATE_RENEWAL";
        internal const string NOTIFICATION_CHANNEL_NAME = "Renewal Reminders";

        internal const string CSR_END_ENTITY = "End-Entity Client";
        
        /// <summary>
        /// Default renewal window, in days.
        /// </summary>
        internal const int DEFAULT_RENEW_PERIOD = 30;
        internal const int ANDROID_INSTALL_KEYCHAIN_CODE = 1984;/**Android's Install Keychain Intent request code*/

        internal const int MAX_SCHEDULABLE_NOTIFICATIONS = 4;//including at renewal

        internal const int SMALL_WIDTH_RES = 768;
        internal const int SMALL_HEIGHT_RES = 1280;

        internal const int CONNECT_TIMEOUT = 3;
        internal const int SOCKET_READ_TIMEOUT = 10;
        internal const int SOCKET_WRITE_TIMEOUT = 10;
        internal const int REQUEST_TIMEOUT = 5000; //default 5s
        internal const int REQUEST_LONG_TIMEOUT = 50000; //default 50s

        internal const string APP_PACKAGE = "com.lormetia.obtevo";

        /// <summary>
        /// Standard OAuth 2.0 token response field names; the Google scope requests only the email.
        /// </summary>
        internal const string OAUTH_ID_TOKEN = "id_token";
        internal const string OAUTH_ACCESS_TOKEN = "access_token";
        internal const string OAUTH_TOKEN_TYPE = "token_type";
        internal const string OAUTH_SCOPE = "email";

        internal const string GAUTH_DATA_PATH = "/oauth2redirect";
        /// <summary>
        /// Built at compile time from the app scheme and GAUTH_DATA_PATH. The redirect registered
        /// with Google must match this string exactly.
        /// </summary>
        internal const string GAUTH_REDIRECT_URL_SCHEME = "com.lormetia.obtevo:" + GAUTH_DATA_PATH;
        internal const string GOOGLE_AUTHORIZE_URL = "https://accounts.google.com/o/oauth2/auth";
        internal const string GOOGLE_TOKEN_URL = "https://oauth2.googleapis.com/token";
        internal const string GOOGLE_CLIENT_ID = "YOUR_GOOGLE_CLIENT_ID";

        internal const string AAD_DATAPATH = "/YOUR_SIGNATURE_HASH";
        /// <summary>
        /// Scheme, app package and AAD_DATAPATH joined into one URI. Its scheme equals
        /// AAD_DATASCHEME.
        /// </summary>
        internal const string AAD_REDIRECT_URI = "msauth://" + APP_PACKAGE+AAD_DATAPATH;
        internal const string AAD_CLIENT_ID = "YOUR_AAD_CLIENT_ID";
        internal const string AAD_SCOPE = "user.read";
        internal const string AAD_AUTHORITY_URI = "https://login.microsoftonline.com/common";
        internal const string AAD_DATASCHEME = "msauth";
        
        internal const string OIDC_SCOPE = "openid profile email";
        /// <summary>
        /// Its scheme equals OIDC_DATA_SCHEME, so the two must change together.
        /// </summary>
        internal const string OIDC_REDIRECT_URI = "com.lormetia.obtevo.oidc://auth";
        internal const string OIDC_DATA_SCHEME = "com.lormetia.obtevo.oidc";
        /// <summary>
        /// Key and value of one extra request parameter. In OpenID Connect, prompt=login asks the
        /// provider to show its login page even when a session already exists.
        /// </summary>
        internal const string OIDC_EXTRA_KEY = "prompt";
        internal const string OIDC_EXTRA_VALUE = "login";
    }
}
