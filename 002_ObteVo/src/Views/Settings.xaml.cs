/*
 * A settings page that shows the app version and a list of SettingItem entries. Tapping an entry
 * acts according to its type: it switches the theme, opens the app store page, or opens a web
 * page. Switching the theme swaps the merged resource dictionary and saves the choice under the
 * AppTheme preference. After the swap it asks each item to refresh its icon and reloads the
 * dimension styles.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

using Xamarin.Forms;
using ObteVo.Data.UI;
using ObteVo.Utils;
using System.Threading.Tasks;
using ObteVo.Service;
using Xamarin.Essentials;
using ObteVo.Theme;

namespace ObteVo.Views
{
    public partial class Settings : ContentPage
    {
        /// <summary>
        /// Replaced in the constructor by SettingItem.GetSettings. SwitchTheme walks this same
        /// collection, so the ItemsSource and the refreshed items stay one set.
        /// </summary>
        private ObservableCollection<SettingItem> settingItems = new ObservableCollection<SettingItem>();
        public Settings()
        {
            InitializeComponent();
            lbVersion.Text = DependencyService.Get<IAppVersionHelper>().GetDisplayVersion();
            settingItems = SettingItem.GetSettings();
            lstSettings.ItemsSource = settingItems;
            lstSettings.ItemTapped += OnSettingTapped;
        }

        private void OnSettingTapped(object sender, ItemTappedEventArgs e)
        {
            // A tap that carries no item does nothing.
            if (e.Item == null)
                return;

            Task.Delay(100);

            if (sender is ListView lView)
                lView.SelectedItem = null;

            switch ((e.Item as SettingItem).type)
            {
                case SettingType.THEME:
                    SwitchTheme();
                    break;
                // Feedback and rating both lead to the same app store page.
                case SettingType.PROVIDE_FEEDBACK:
                    OpenAppStore();
                    break;
                case SettingType.RATE_APP:
                    OpenAppStore();
                    break;
                case SettingType.PRIVACY_POLICY:
                    Launcher.OpenAsync(new System.Uri("https://lormetia.com/privacy-policy-obtevo/"));
                    break;
                case SettingType.TERMS_OF_SERVICE:
                    Launcher.OpenAsync(new System.Uri("https://lormetia.com/privacy-policy-obtevo/"));
                    break;
                default: return;
            }
        }

        private void OpenAppStore()
        {
            DependencyService.Get<IRatingHelper>().OpenAppStore();
        }

        private void SwitchTheme()
        {
            ICollection<ResourceDictionary> mergedDictionaries = Application.Current.Resources.MergedDictionaries;
            if (mergedDictionaries != null)
            {
                // A missing preference counts as Light, so the first theme tap switches to Dark.
                bool isLightTheme = "Light".Equals(Preferences.Get("AppTheme", "Light"));
                // Clearing first leaves only one theme dictionary merged, but it also drops any
                // other merged dictionaries.
                mergedDictionaries.Clear();

                if (isLightTheme)
                {
                    mergedDictionaries.Add(new Dark());
                    Preferences.Set("AppTheme", "Dark");
                }
                else
                {
                    mergedDictionaries.Add(new Light());
                    Preferences.Set("AppTheme", "Light");
                }
                settingItems.ForEach(s => s.RefreshIcon());
                App.INSTANCE.LoadDimensionStyles();
            }
        }
    }
}
