/*
 * Android renderer for Xamarin.Forms Entry controls. It replaces the native control's background
 * with a transparent GradientDrawable, so the platform's default background drawing disappears,
 * and it does so only when a native Control exists.
 */
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

namespace ObteVo.Droid.Renderer
{
    public class CustomEditorRenderer : EntryRenderer
    {
        public CustomEditorRenderer(Context ctx) : base(ctx)
        {
        }

        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            base.OnElementChanged(e);
            if(Control != null)
            {
                GradientDrawable gd = new GradientDrawable();
                gd.SetColor(Android.Graphics.Color.Transparent);
                Control.Background = gd;
            }
        }
    }
}
