using ObteVo.Data.Manager;
using ObteVo.Data.Table;
using ObteVo.Theme;
using ObteVo.Utils;
using ObteVo.Views;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace ObteVo
{
    public partial class App : Application
    {
        public static App INSTANCE { get; private set; }

        /// <summary>
        /// The certificate info page that started a system install; it gets the install result.
        /// </summary>
        public CertificateInfo certInfoPage;

        /// <summary>
        /// The database, the theme kept in "AppTheme" and the dimension style are ready before the
        /// first page is built, since Home reads the store and the pages read the theme's colours.
        /// </summary>
        public App()
        {
            INSTANCE = this;
            InitializeComponent();
            _ = DbManager.Instance;
            bool isDarkTheme = Config.THEME_DARK.Equals(Preferences.Get(Config.KEY_THEME, Config.THEME_LIGHT));
            Resources.MergedDictionaries.Add(isDarkTheme ? new Dark() : (ResourceDictionary)new Light());
            LoadDimensionStyles();
            MainPage = new NavigationPage(new Home());
            NotificationManager.CheckNotificationForExistingCerts();
        }

        private Home HomePage => (MainPage as NavigationPage)?.RootPage as Home;

        public void LoadDimensionStyles()
        {
            var screen = Device.Info.PixelScreenSize;
            bool isSmallDevice = screen.Width <= Config.SMALL_WIDTH_RES || screen.Height <= Config.SMALL_HEIGHT_RES;
            Resources.MergedDictionaries.Add(isSmallDevice ? SmallDeviceStyle.Instance : (ResourceDictionary)GeneralDeviceStyle.Instance);
        }

        public void ShowCertInfo(TCertificate cert)
        {
            HomePage?.ShowCertInfo(cert);
        }

        /// <summary>
        /// Called from pool threads, possibly while Home is still being built, so the card is
        /// updated later on the main thread.
        /// </summary>
        public void UpdateCertCardStatus(TCertificate cert, CertStatus status)
        {
            Device.BeginInvokeOnMainThread(() => HomePage?.GetCertListPage()?.UpdateCertCardStatus(cert, status));
        }

        /// <summary>
        /// The system installer's answer goes to the page that started the install.
        /// </summary>
        internal void OnCertInstalled(bool isSuccess)
        {
            if (certInfoPage != null)
                certInfoPage.OnCertInstalled(isSuccess);
            else
                HomePage?.GetAddCertPage()?.OnCertInstalled(isSuccess);
        }

        internal void HandleAuthRedirection(System.Uri uri)
        {
            HomePage?.HandleAuthRedirection(uri);
        }
    }
}
