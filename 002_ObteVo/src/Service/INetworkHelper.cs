/*
 * Platform hook that returns the device's list of DNS servers.
 */
using System;
using System.Collections.Generic;

namespace ObteVo.Service
{
    public interface INetworkHelper
    {
        List<String> GetDnsList();
    }
}
