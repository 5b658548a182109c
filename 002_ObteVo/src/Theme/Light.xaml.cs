/*
 * Code-behind for a XAML resource dictionary whose constructor loads its compiled resources.
 */
using Xamarin.Forms;
using Xamarin.Forms.Xaml;

namespace ObteVo.Theme
{
    [XamlCompilation(XamlCompilationOptions.Compile)]
    public partial class Light : ResourceDictionary
    {
        public Light()
        {
            InitializeComponent();
        }
    }
}
