/*
 * Copies plain text to the system clipboard under an optional label and shows long toasts. Both go
 * through MainActivity.Instance, so they need the activity created first.
 */
using System;
using Android.Content;
using Android.Widget;
using ObteVo.Service;

namespace ObteVo.Droid.Service
{
    public class UtilityHelper : IUtilityHelper
    {
        public void CopyToClipboard(string content, string label = "")
        {
            var clipboard = (ClipboardManager)MainActivity.Instance.GetSystemService(Context.ClipboardService);
            clipboard.PrimaryClip = ClipData.NewPlainText(label, content);
        }

        public void DisplayToast(String msg)
        {
            Toast.MakeText(MainActivity.Instance, msg, ToastLength.Long).Show();
        }
    }
}
