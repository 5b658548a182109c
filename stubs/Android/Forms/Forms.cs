// Stands in for Xamarin.Forms' Android platform (Xamarin.Forms.Platform.Android): Forms.Init's platform
// services (main-thread dispatch, timers, ticker, device info, system resources), the activity that
// loads the Application, and the Entry renderer base. Nothing is drawn: pages live only as Forms objects.
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Xamarin.Forms.Internals;

namespace Xamarin.Forms
{
    public static class Forms
    {
        public static bool IsInitialized => Platform.Android.Forms.IsInitialized;

        public static void Init(Context activity, Bundle bundle) => Platform.Android.Forms.Init(activity, bundle);
    }
}

namespace Xamarin.Forms.Platform.Android
{
    public static class Forms
    {
        public static bool IsInitialized { get; private set; }

        public static void Init(Context activity, Bundle bundle)
        {
            AndroidHost.MainThreadId = Environment.CurrentManagedThreadId;
            SynchronizationContext.SetSynchronizationContext(new MainThreadContext());
            if (AndroidHost.CurrentActivity == null) AndroidHost.CurrentActivity = activity as Activity;
            Device.PlatformServices = new PlatformServices();
            Device.Info = new HostDeviceInfo();
            Device.SetIdiom(TargetIdiom.Phone);
            DependencyService.Register<ISystemResourcesProvider, SystemResourcesProvider>();
            IsInitialized = true;
        }
    }

    public class FormsAppCompatActivity : Activity
    {
        /// <summary>Makes the app current and starts it, as the activity's start does on a device.</summary>
        public void LoadApplication(Application application)
        {
            Application.Current = application;
            application.SendStart();
        }
    }

    public class ElementChangedEventArgs<TElement> : EventArgs where TElement : Element
    {
        public ElementChangedEventArgs(TElement oldElement, TElement newElement)
        {
            OldElement = oldElement;
            NewElement = newElement;
        }

        public TElement OldElement { get; }

        public TElement NewElement { get; }
    }

    public class EntryRenderer
    {
        public EntryRenderer(Context context)
        {
        }

        public global::Android.Widget.EditText Control { get; protected set; }

        /// <summary>
        /// This is empty here, so Control stays null unless a subclass sets it. Xamarin.Forms'
        /// Android EntryRenderer creates its EditText in this method when Control is null.
        /// </summary>
        protected virtual void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
        }
    }

    class PlatformServices : IPlatformServices
    {
        public bool IsInvokeRequired => Environment.CurrentManagedThreadId != AndroidHost.MainThreadId;

        /// <summary>
        /// Always Light here, whereas Xamarin.Forms on Android reports Dark when the device's night
        /// mode is on.
        /// </summary>
        public OSAppTheme RequestedTheme => OSAppTheme.Light;

        public string RuntimePlatform => Device.Android;

        public void BeginInvokeOnMainThread(Action action) => AndroidHost.Post(action);

        public Ticker CreateTicker() => new HostTicker();

        public Assembly[] GetAssemblies() => AppDomain.CurrentDomain.GetAssemblies();

        public string GetHash(string input) => GetMD5Hash(input);

        public string GetMD5Hash(string input) => Convert.ToHexString(MD5.HashData(System.Text.Encoding.UTF8.GetBytes(input))).ToLowerInvariant();

        public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
        {
            switch (size)
            {
                case NamedSize.Micro: return 10;
                case NamedSize.Small: case NamedSize.Caption: return 12;
                case NamedSize.Medium: return 16;
                case NamedSize.Large: return 20;
                case NamedSize.Subtitle: return 18;
                case NamedSize.Title: return 22;
                case NamedSize.Header: return 24;
                default: return 14;
            }
        }

        public Color GetNamedColor(string name) => Color.Default;

        public async Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken)
        {
            using var client = new HttpClient();
            return new MemoryStream(await client.GetByteArrayAsync(uri, cancellationToken));
        }

        /// <summary>
        /// This throws here, whereas Xamarin.Forms on Android hands back the app's isolated
        /// storage.
        /// </summary>
        public IIsolatedStorageFile GetUserStoreForApplication() => throw new NotSupportedException();

        /// <summary>
        /// The address is only printed on the host, whereas on a device Xamarin.Forms starts a view
        /// activity for it.
        /// </summary>
        public void OpenUriAction(Uri uri) => AndroidHost.Print("open " + uri);

        /// <summary>Runs the callback on the main thread after each interval while it returns true.</summary>
        public void StartTimer(TimeSpan interval, Func<bool> callback)
        {
            Timer timer = null;
            timer = new Timer(_ => AndroidHost.Post(() =>
            {
                if (callback()) timer.Change(interval, Timeout.InfiniteTimeSpan);
                else timer.Dispose();
            }), null, interval, Timeout.InfiniteTimeSpan);
        }

        public void QuitApplication() => AndroidHost.CurrentActivity?.Finish();

        /// <summary>
        /// Every view measures 0 by 0 here, whereas the Android platform measures the native view
        /// it renders.
        /// </summary>
        public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint) => new SizeRequest(new Size(0, 0));
    }

    /// <summary>Animation frames: about 60 a second, each run on the main thread.</summary>
    class HostTicker : Ticker
    {
        Timer timer;
        int posted;

        protected override void EnableTimer()
        {
            timer = new Timer(_ =>
            {
                if (Interlocked.Exchange(ref posted, 1) == 0) AndroidHost.Post(() =>
                {
                    posted = 0;
                    SendSignals();
                });
            }, null, 16, 16);
        }

        protected override void DisableTimer()
        {
            timer?.Dispose();
            timer = null;
        }
    }

    /// <summary>A phone screen: ANDROID_SCREEN "WIDTHxHEIGHT" pixels (default 1080x1920), density 3.</summary>
    class HostDeviceInfo : DeviceInfo
    {
        public HostDeviceInfo()
        {
            var s = (Environment.GetEnvironmentVariable("ANDROID_SCREEN") ?? "1080x1920").Split('x').Select(double.Parse).ToArray();
            PixelScreenSize = new Size(s[0], s[1]);
            CurrentOrientation = s[0] > s[1] ? DeviceOrientation.Landscape : DeviceOrientation.Portrait;
        }

        public override Size PixelScreenSize { get; }

        public override Size ScaledScreenSize => new Size(PixelScreenSize.Width / ScalingFactor, PixelScreenSize.Height / ScalingFactor);

        public override double ScalingFactor => 3;
    }

    class SystemResourcesProvider : ISystemResourcesProvider
    {
        public IResourceDictionary GetSystemResources()
        {
            var sizes = new PlatformServices();
            var resources = new ResourceDictionary();
            foreach (var (key, size) in new[] { (Device.Styles.TitleStyleKey, NamedSize.Title), (Device.Styles.SubtitleStyleKey, NamedSize.Subtitle),
                (Device.Styles.BodyStyleKey, NamedSize.Body), (Device.Styles.CaptionStyleKey, NamedSize.Caption),
                (Device.Styles.ListItemTextStyleKey, NamedSize.Default), (Device.Styles.ListItemDetailTextStyleKey, NamedSize.Small) })
            {
                var style = new Style(typeof(Label));
                style.Setters.Add(new Setter { Property = Label.FontSizeProperty, Value = sizes.GetNamedSize(size, typeof(Label), false) });
                resources[key] = style;
            }
            return resources;
        }
    }
}
