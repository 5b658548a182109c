/*
 * Receives status messages, flagged as errors when isError is true.
 */
using System;
namespace ObteVo.Helpers
{
    public interface ICommCallback
    {
        void UpdateStatus(String msg, bool isError = false);
    }
}
