// Stands in for ZXing.Net.Mobile.Forms' scanner page: the camera is the device's, so the host delivers
// the scanned text with ZXingScannerPage.Deliver.
using System;
using Xamarin.Forms;

namespace ZXing
{
    public class Result
    {
        public Result(string text)
        {
            Text = text;
        }

        public string Text { get; }
    }
}

namespace ZXing.Net.Mobile.Forms
{
    public class ZXingScannerPage : ContentPage
    {
        static WeakReference<ZXingScannerPage> open;

        public delegate void ScanResultDelegate(Result result);

        public ZXingScannerPage()
        {
            open = new WeakReference<ZXingScannerPage>(this);
        }

        public bool IsScanning { get; set; } = true;

        public event ScanResultDelegate OnScanResult;

        /// <summary>The camera read TEXT: raised on the latest scanner page while it scans; false if none does.</summary>
        public static bool Deliver(string text)
        {
            if (open == null || !open.TryGetTarget(out var page) || !page.IsScanning || page.OnScanResult == null) return false;
            page.OnScanResult(new Result(text));
            return true;
        }
    }
}
