// Stands in for Lottie.Forms' AnimationView: a view that plays a busy animation; only whether it is
// shown and playing is kept, nothing is drawn.
using Xamarin.Forms;

namespace Lottie.Forms
{
    public class AnimationView : View
    {
        public static readonly BindableProperty AnimationProperty = BindableProperty.Create(nameof(Animation), typeof(string), typeof(AnimationView));

        public static readonly BindableProperty AutoPlayProperty = BindableProperty.Create(nameof(AutoPlay), typeof(bool), typeof(AnimationView), false,
            propertyChanged: (b, o, n) => ((AnimationView)b).IsAnimating = (bool)n);

        /// <summary>The animation file's name.</summary>
        public string Animation
        {
            get => (string)GetValue(AnimationProperty);
            set => SetValue(AnimationProperty, value);
        }

        public bool AutoPlay
        {
            get => (bool)GetValue(AutoPlayProperty);
            set => SetValue(AutoPlayProperty, value);
        }

        public bool IsAnimating { get; private set; }

        public void PlayAnimation() => IsAnimating = true;

        public void StopAnimation() => IsAnimating = false;
    }
}
