/*
 * Builds the label shown to the user, for example "Version 2.1" for a package versionName of 2.1,
 * from the running activity's package info.
 */
using System;
using ObteVo.Service;

namespace ObteVo.Droid.Service
{
    public class AppVersionHelper : IAppVersionHelper
    {
        public String GetDisplayVersion()
        {
            var ctx = MainActivity.Instance;
            return "Version " + ctx.PackageManager.GetPackageInfo(ctx.PackageName, 0).VersionName;
        }
    }
}
