/*
 * Code-behind for small-device and general-device XAML resource dictionaries, each loading its
 * resources when constructed.
 */
using Xamarin.Forms.Xaml;
using Xamarin.Forms;

namespace ObteVo.Theme
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class SmallDeviceStyle : ResourceDictionary
    {
        /// <summary>
        /// One shared copy per type is built on first use; the public constructor still allows
        /// more.
        /// </summary>
        public static SmallDeviceStyle Instance { get; } = new SmallDeviceStyle();
        public SmallDeviceStyle()
        {
            InitializeComponent();
        }
    }
    public partial class GeneralDeviceStyle : ResourceDictionary
    {
        public static GeneralDeviceStyle Instance { get; } = new GeneralDeviceStyle();
        public GeneralDeviceStyle()
        {
            InitializeComponent();
        }
    }
}
