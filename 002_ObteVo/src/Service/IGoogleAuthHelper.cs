/*
 * Platform hook that starts Google sign-in and receives redirect page loads.
 */
using Xamarin.Essentials;

namespace ObteVo.Service
{
    public interface IGoogleAuthHelper
    {
        void Authenticate(IGAuthDelegate authDelegate);

        void OnPageLoading(System.Uri uri);
    }
}
