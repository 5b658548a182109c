using System.Threading.Tasks;
using Android;
using Android.Content.PM;
using ObteVo.Service;

namespace ObteVo.Droid.Service
{
    public class PermissionHelper : IPermissionHelper
    {
        public Task<PermissionStatus> CheckCameraPermission()
        {
            var granted = MainActivity.Instance.CheckSelfPermission(Manifest.Permission.Camera) == Permission.Granted;
            return Task.FromResult(granted ? PermissionStatus.GRANTED : PermissionStatus.DENIED);
        }
    }
}
