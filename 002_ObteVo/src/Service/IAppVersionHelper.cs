/*
 * Platform hook that returns the app's display version string.
 */
using System;

namespace ObteVo.Service
{
    public interface IAppVersionHelper
    {
        String GetDisplayVersion();
    }
}
