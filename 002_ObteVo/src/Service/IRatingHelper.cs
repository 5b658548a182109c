/*
 * Platform hook that opens the app's store page.
 */
namespace ObteVo.Service
{
    public interface IRatingHelper
    {
        void OpenAppStore();
    }
}
