// Stands in for Android's views, widgets and drawables that the renderer and toasts touch
// (Android.Views, Android.Widget, Android.Graphics, Android.Graphics.Drawables).
using Android.App;
using Android.Content;
using Android.Graphics.Drawables;

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;

        public Color(int argb)
        {
            this.argb = argb;
        }

        public int ToArgb() => argb;

        public static Color Transparent => new Color(0);

        /// <summary>Parses #RRGGBB or #AARRGGBB.</summary>
        public static Color ParseColor(string colorString)
        {
            var hex = colorString.TrimStart('#');
            // Android's parseColor also accepts names such as "red", which fail here in
            // Convert.ToUInt32. A string with no '#' is parsed as hex here, where Android treats
            // it as a name.
            var v = System.Convert.ToUInt32(hex, 16);
            if (hex.Length == 6) v |= 0xFF000000;
            else if (hex.Length != 8) throw new System.ArgumentException("Unknown color " + colorString);
            return new Color(unchecked((int)v));
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable
    {
    }

    public class GradientDrawable : Drawable
    {
        public Color Color { get; private set; }

        public void SetColor(Color color)
        {
            Color = color;
        }
    }
}

namespace Android.Views
{
    public class View
    {
        public Drawable Background { get; set; }
    }
}

namespace Android.Widget
{
    public class EditText : global::Android.Views.View
    {
    }

    public enum ToastLength
    {
        Short = 0,
        Long = 1,
    }

    /// <summary>A toast shows on the host's screen as "toast TEXT".</summary>
    public class Toast
    {
        readonly string text;

        Toast(string text)
        {
            this.text = text;
        }

        public static Toast MakeText(Context context, string text, ToastLength duration) => new Toast(text);

        public void Show() => AndroidHost.Print("toast " + text);
    }
}
