// The app's start: does what Android does for the app (creates MainActivity, runs OnCreate and the
// main-thread loop, delivers intents) and is the device's screen and touch: it prints the current
// page's visible views and takes typed lines.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using Android.App;
using Android.Content;
using ObteVo.Droid;
using Xamarin.Forms;
using Application = Xamarin.Forms.Application;

namespace ObteVo.Host
{
    public static class Program
    {
        public static int Main()
        {
            Phone.Start();
            Phone.Print();
            // A background thread feeds typed lines into this collection. When input ends,
            // ReadLine returns null and CompleteAdding lets the loop below finish. IsBackground
            // keeps the thread from holding the process open.
            var lines = new BlockingCollection<string>();
            new Thread(() =>
            {
                string line;
                while ((line = Console.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true }.Start();

            // Records that posted work ran since the last print. The screen is then reprinted
            // once, on the first pass with neither a typed line nor pending work, so a burst of
            // posts gives one print.
            bool changed = false;
            while (!lines.IsCompleted)
            {
                if (lines.TryTake(out var line))
                {
                    // Do returns false for quit, and also for back on the first page.
                    if (!Phone.Do(line)) break;
                    // Work the command posted runs before the screen is printed.
                    Phone.Settle();
                    Phone.Print();
                    changed = false;
                }
                else if (AndroidHost.WaitForWork(300))
                {
                    AndroidHost.RunPending();
                    changed = true;
                }
                else if (changed)
                {
                    Phone.Print();
                    changed = false;
                }
            }
            return 0;
        }
    }

    /// <summary>A visible view as the screen shows it.</summary>
    public record Shown(string Name, string Type, string Text);

    /// <summary>The device: the activity the system runs, its screen and touch.</summary>
    public static class Phone
    {
        public static MainActivity Activity { get; private set; }

        public static void Start()
        {
            Activity = new MainActivity();
            AndroidHost.Create(Activity, null);
            Settle();
        }

        /// <summary>Runs the main-thread loop until nothing more is posted for a while.</summary>
        public static void Settle(int quietMilliseconds = 300)
        {
            // The do-while runs pending work at least once, then again each time
            // WaitForWork(quietMilliseconds) reports more.
            do AndroidHost.RunPending(); while (AndroidHost.WaitForWork(quietMilliseconds));
        }

        public static Page CurrentPage
        {
            get
            {
                var main = Application.Current.MainPage;
                // Starts from the topmost modal page, or the main page when none is open. It then
                // descends through navigation and tab containers to a plain page; for example,
                // NavigationPage → TabbedPage → tab page gives the tab page.
                Page page = main.Navigation.ModalStack.LastOrDefault() ?? main;
                while (true)
                {
                    if (page is NavigationPage nav) page = nav.CurrentPage;
                    else if (page is TabbedPage tabs) page = tabs.CurrentPage;
                    else return page;
                }
            }
        }

        /// <summary>
        /// Null unless the main page is a NavigationPage whose current page is a TabbedPage.
        /// </summary>
        static TabbedPage Tabs => (Application.Current.MainPage as NavigationPage)?.CurrentPage as TabbedPage;

        /// <summary>Runs one typed line; false on quit.</summary>
        public static bool Do(string line)
        {
            // With a limit of 3, the third word keeps the rest of the line. For "type Name hello
            // world" the words are "type", "Name" and "hello world", and arg is "Name hello
            // world".
            var words = line.Trim().Split(' ', 3, StringSplitOptions.RemoveEmptyEntries);
            var arg = words.Length > 1 ? line.Trim().Substring(words[0].Length).Trim() : "";
            // An empty or blank line leaves no words, so FirstOrDefault is null and that case does
            // nothing.
            switch (words.FirstOrDefault())
            {
                case "quit": return false;
                case "show": break;
                case "back": return Back();
                case "tap": Tap(arg); break;
                case "swipe": if (Find(arg) is PanCardView.CarouselView cards) cards.SendSwiped(); else Console.WriteLine("nothing to swipe: " + arg); break;
                // The first word after type is the field name, and the rest of the line is the
                // text, empty when missing.
                case "type": Type(words.ElementAtOrDefault(1), words.ElementAtOrDefault(2) ?? ""); break;
                case "open": AndroidHost.DeliverIntent(Activity, new Intent(Intent.ActionView, Android.Net.Uri.Parse(arg))); break;
                case "scan": if (!ZXing.Net.Mobile.Forms.ZXingScannerPage.Deliver(arg)) Console.WriteLine("no scanner open"); break;
                case "alarms": Alarms(); break;
                // A non-numeric id, or FireAlarm returning false, prints the same message.
                case "fire": if (!int.TryParse(arg, out var alarm) || !AndroidHost.FireAlarm(alarm)) Console.WriteLine("no alarm " + arg); break;
                case "notification": if (!int.TryParse(arg, out var posted) || !AndroidHost.TapNotification(posted)) Console.WriteLine("no notification " + arg); break;
                case null: break;
                default: Console.WriteLine("commands: type NAME TEXT, tap NAME, swipe NAME, back, open URI, scan TEXT, alarms, fire ID, notification ID, show, quit"); break;
            }
            return true;
        }

        /// <summary>Prints the alarms set and the notifications posted.</summary>
        public static void Alarms()
        {
            // Each shared list is locked while it is enumerated; alarms print in trigger order, in
            // local time.
            lock (AndroidHost.Alarms)
                foreach (var a in AndroidHost.Alarms.OrderBy(a => a.TriggerAtMillis))
                    Console.WriteLine($"alarm {a.Id} at {DateTimeOffset.FromUnixTimeMilliseconds(a.TriggerAtMillis).LocalDateTime:yyyy-MM-dd HH:mm}");
            lock (AndroidHost.Notifications)
                foreach (var n in AndroidHost.Notifications) Console.WriteLine($"notification {n.Id} {n.ContentTitle}: {n.ContentText}");
        }

        public static void Type(string name, string text)
        {
            // Only an InputView accepts text; any other view, or no match, reports "no field".
            if (Find(name) is InputView input) input.Text = text;
            else Console.WriteLine("no field " + name);
        }

        /// <summary>Taps a named view, a tab by its title, or a list row (NAME/ROW).</summary>
        public static void Tap(string name)
        {
            // The order of precedence is a named view first, then a tab with that title, then
            // NAME/ROW. For "results/2", the list named "results" gets row 2. slash > 0 rules out
            // a name that starts with the slash.
            var tab = Tabs?.Children.FirstOrDefault(p => p.Title == name);
            var slash = name.LastIndexOf('/');
            if (Find(name) is View view) TapView(view);
            else if (tab != null) Tabs.CurrentPage = tab;
            else if (slash > 0 && Find(name.Substring(0, slash)) is ListView list && int.TryParse(name.Substring(slash + 1), out var row))
                list.NotifyRowTapped(row, Cells(list).ElementAtOrDefault(row));
            else Console.WriteLine("nothing to tap: " + name);
        }

        static void TapView(View view)
        {
            // A view that is neither a Button nor a carousel responds only through its
            // TapGestureRecognizers; with none, the tap does nothing.
            if (view is Button button) ((IButtonController)button).SendClicked();
            else if (view is PanCardView.CarouselView cards) cards.SendItemTapped();
            else foreach (var tap in view.GestureRecognizers.OfType<TapGestureRecognizer>()) tap.SendTapped(view);
        }

        /// <summary>Back closes an open browser page; on the first page it closes the app, as Android finishes the activity.</summary>
        public static bool Back()
        {
            // An open browser is closed first, then the top modal page is popped without waiting.
            // Otherwise the page handles back, and when it does not, false ends the program.
            if (AndroidHost.CloseBrowser()) return true;
            var main = Application.Current.MainPage;
            if (main.Navigation.ModalStack.Count > 0) main.Navigation.PopModalAsync();
            else if (!main.SendBackButtonPressed()) return false;
            return true;
        }

        public static void Print()
        {
            var page = CurrentPage;
            var tabs = Tabs;
            Console.WriteLine($"== {page.GetType().Name} (background {page.BackgroundColor.ToHex()}) ==");
            // The tab bar is printed only when the current page is a direct child of the tabs,
            // with the selected title in brackets.
            if (tabs != null && page.Parent == tabs)
                Console.WriteLine("tabs: " + string.Join(" | ", tabs.Children.Select(p => p == tabs.CurrentPage ? $"[{p.Title}]" : p.Title)));
            foreach (var v in Views()) Console.WriteLine($"  {v.Name} {v.Type} {v.Text}");
        }

        /// <summary>The current page's visible views: named ones, and every one that shows text.</summary>
        public static List<Shown> Views()
        {
            var page = CurrentPage;
            var shown = new List<Shown>();
            Walk(page, Names(page), shown);
            return shown;
        }

        public static View Find(string name)
        {
            var page = CurrentPage;
            var names = Names(page);
            // Matches by field name among visible views only, so a hidden view cannot be found or
            // tapped.
            return Visible(page).OfType<View>().FirstOrDefault(v => names.TryGetValue(v, out var n) && n == name);
        }

        /// <summary>x:Name of each named view, read from the page's generated fields.</summary>
        static Dictionary<Element, string> Names(Page page)
        {
            var names = new Dictionary<Element, string>();
            // Reads the fields of the page's runtime type that hold an Element. When two fields
            // point at the same element, the first name found is kept.
            foreach (var f in page.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public))
                if (typeof(Element).IsAssignableFrom(f.FieldType) && f.GetValue(page) is Element e && !names.ContainsKey(e))
                    names[e] = f.Name;
            return names;
        }

        static IEnumerable<Element> Visible(Element e)
        {
            // An invisible element is skipped together with its whole subtree.
            if (e is VisualElement ve && !ve.IsVisible) yield break;
            yield return e;
            // Walks a copy of the children list, not the live collection.
            foreach (var child in ((IElementController)e).LogicalChildren.ToList())
                foreach (var v in Visible(child)) yield return v;
        }

        static void Walk(Element root, Dictionary<Element, string> names, List<Shown> shown)
        {
            foreach (var e in Visible(root))
            {
                names.TryGetValue(e, out var name);
                // An empty Entry shows its placeholder in parentheses, and a password Entry shows
                // ****.
                var text = e switch
                {
                    Entry entry => string.IsNullOrEmpty(entry.Text) ? $"({entry.Placeholder})" : (entry.IsPassword ? "****" : entry.Text),
                    Label label => label.Text,
                    Button button => button.Text,
                    _ => null
                };
                // Only named or text-bearing views are listed; an unnamed one shows as "-".
                if (name != null || text != null) shown.Add(new Shown(name ?? "-", e.GetType().Name, text ?? ""));
                if (e is ListView list)
                {
                    var i = 0;
                    // Rows are listed as NAME/INDEX, the same form Tap accepts. An ImageCell with
                    // a file source adds its file name in brackets.
                    foreach (var cell in Cells(list))
                        shown.Add(new Shown($"{name}/{i++}", cell.GetType().Name, (cell as TextCell)?.Text + ((cell as ImageCell)?.ImageSource is FileImageSource icon ? $" [{icon.File}]" : "")));
                }
            }
        }

        static IEnumerable<Cell> Cells(ListView list)
        {
            var items = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
            for (int i = 0; i < items.Count; i++) yield return items[i];
        }
    }
}
