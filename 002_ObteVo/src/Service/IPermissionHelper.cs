/*
 * Camera permission check, reported through this file's own PermissionStatus enum.
 */
using System.Threading.Tasks;
using Xamarin.Forms;

namespace ObteVo.Service
{
    public enum PermissionStatus
    {
        GRANTED,
        DENIED,
        UNKNOWN
    }

    public interface IPermissionHelper
    {
        Task<PermissionStatus> CheckCameraPermission();
    }
}
