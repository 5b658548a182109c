using System;
using System.Collections.Generic;
using System.Linq;
using Android.Content;
using Android.Net;
using ObteVo.Service;

namespace ObteVo.Droid.Service
{
    public class NetworkHelper : INetworkHelper
    {
        /// <summary>
        /// The DNS servers of the active network; empty when there is no network.
        /// </summary>
        public List<String> GetDnsList()
        {
            var connectivity = (ConnectivityManager)MainActivity.Instance.GetSystemService(Context.ConnectivityService);
            var link = connectivity.GetLinkProperties(connectivity.ActiveNetwork);
            return link?.DnsServers.Select(a => a.HostAddress).ToList() ?? new List<String>();
        }
    }
}
