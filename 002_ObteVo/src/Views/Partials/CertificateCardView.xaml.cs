/*
 * A card view whose code-behind only loads its XAML markup, adding no logic of its own.
 */
using Xamarin.Forms;
using ObteVo.Service;
using ObteVo.Helpers;
using ObteVo.Data.UI;
using ObteVo.Data.Table;

namespace ObteVo.Views.Partials
{
    public partial class CertificateCardView : ContentView
    {
        public CertificateCardView()
        {
            InitializeComponent();
        }
    }
}
