/*
 * Describes the entries of a settings list. GetSettings builds five fixed items, each with a
 * resource key, the icon resolved from it, a title and a SettingType. IconSrc raises
 * PropertyChanged so a bound view picks up a new icon. RefreshIcon resolves the stored key again,
 * so the icon can follow changed resource values.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using ObteVo.Data.Table;
using ObteVo.Utils;

namespace ObteVo.Data.UI
{
    public class SettingItem : INotifyPropertyChanged
    {
        /// <summary>
        /// Keeps the resource key so RefreshIcon can look it up again, while iconSrc holds the
        /// value already resolved.
        /// </summary>
        public string iconSrcName { get; private set; }
        public string iconSrc { get; private set; }
        public string title { get; private set; }
        public SettingType type { get; private set; }

        public string IconSrc
        {
            get { return iconSrc; }
            set
            {
                iconSrc = value;
                OnPropertyChanged("IconSrc");
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        public void RefreshIcon()
        {
            IconSrc = iconSrcName.ToResourceValue();
        }

        /// <summary>
        /// Each call builds a new collection of new items, so calling RefreshIcon on one set does
        /// not affect another.
        /// </summary>
        public static ObservableCollection<SettingItem> GetSettings()
        {
            var settings = new ObservableCollection<SettingItem>();
            // The initializer sets iconSrc directly rather than IconSrc, so no change event is
            // raised while the item is built.
            settings.Add(new SettingItem { iconSrcName = "IcTheme", iconSrc  = "IcTheme".ToResourceValue(), title = "Switch Theme", type = SettingType.THEME });
            settings.Add(new SettingItem { iconSrcName = "IcFeedback", iconSrc = "IcFeedback".ToResourceValue(), title = "Provide Feedback", type = SettingType.PROVIDE_FEEDBACK });
            settings.Add(new SettingItem { iconSrcName = "IcRate", iconSrc = "IcRate".ToResourceValue(), title = "Rate App", type = SettingType.RATE_APP });
            settings.Add(new SettingItem { iconSrcName = "IcPrivacy", iconSrc = "IcPrivacy".ToResourceValue(), title = "Privacy Policy", type = SettingType.PRIVACY_POLICY });
            settings.Add(new SettingItem { iconSrcName = "IcTos", iconSrc = "IcTos".ToResourceValue(), title = "Terms of Service", type = SettingType.TERMS_OF_SERVICE });
            return settings;
        }
    }
}
