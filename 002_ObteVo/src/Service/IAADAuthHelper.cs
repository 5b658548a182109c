/*
 * Platform hook to obtain an AAD access token and to log out.
 */
using System.Threading.Tasks;
using ObteVo.IrpRef.Model;
using Xamarin.Essentials;

namespace ObteVo.Service
{
    public interface IAADAuthHelper
    {
        Task<AuthResult> GetAccessToken();

        void Logout();
    }
}
