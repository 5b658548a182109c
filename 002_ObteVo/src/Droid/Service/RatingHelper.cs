using Android.Content;
using ObteVo.Service;
using ObteVo.Utils;

namespace ObteVo.Droid.Service
{
    public class RatingHelper : IRatingHelper
    {
        /// <summary>
        /// Opens the store app's page; without a store app, the store's web page.
        /// </summary>
        public void OpenAppStore()
        {
            try
            {
                MainActivity.Instance.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(Config.URI_PLAYSTORE)));
            }
            catch (ActivityNotFoundException)
            {
                MainActivity.Instance.StartActivity(new Intent(Intent.ActionView, Android.Net.Uri.Parse(Config.URL_PLAYSTORE)));
            }
        }
    }
}
