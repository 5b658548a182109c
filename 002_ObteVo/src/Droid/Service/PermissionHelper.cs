/*
 * Asks for camera access and turns Android's callback answer into an awaitable task.
 * CheckCameraPermission stores a TaskCompletionSource in a static field and requests the
 * permission. MainActivity.OnRequestPermissionsResult later completes that task through the static
 * OnRequestPermissionsResult.
 */
using System.Threading.Tasks;
using Android;
using Android.Content.PM;
using ObteVo.Service;

namespace ObteVo.Droid.Service
{
    public class PermissionHelper : IPermissionHelper
    {
        public const int CameraRequestCode = 3001;

        private static TaskCompletionSource<PermissionStatus> cameraRequest;

        /// <summary>
        /// Granted already, or asks the user; the answer comes back through MainActivity.
        /// </summary>
        public Task<PermissionStatus> CheckCameraPermission()
        {
            if (MainActivity.Instance.CheckSelfPermission(Manifest.Permission.Camera) == Permission.Granted)
            {
                return Task.FromResult(PermissionStatus.GRANTED);
            }
            cameraRequest = new TaskCompletionSource<PermissionStatus>();
            MainActivity.Instance.RequestPermissions(new[] { Manifest.Permission.Camera }, CameraRequestCode);
            return cameraRequest.Task;
        }

        public static void OnRequestPermissionsResult(int requestCode, Permission[] grantResults)
        {
            if (requestCode != CameraRequestCode)
            {
                return;
            }
            // An empty result array, which Android gives when the request is interrupted, counts
            // as denied.
            var granted = grantResults.Length > 0 && grantResults[0] == Permission.Granted;
            // TrySetResult does not throw if the task was already completed by an earlier answer.
            cameraRequest?.TrySetResult(granted ? PermissionStatus.GRANTED : PermissionStatus.DENIED);
        }
    }
}
