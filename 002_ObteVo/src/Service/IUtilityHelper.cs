/*
 * Copies text to the clipboard with an optional label, and shows toast messages.
 */
using System;

namespace ObteVo.Service
{
    public interface IUtilityHelper
    {
        void CopyToClipboard(string content, string label = "");

        void DisplayToast(String msg);
    }
}
