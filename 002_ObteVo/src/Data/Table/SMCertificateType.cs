/*
 * Certificate usage kinds; each Description attribute holds display text, and the text for
 * Undefined is empty.
 */
using System.ComponentModel;

namespace ObteVo.Data.Table
{
    public enum SMCertificateType
    {
        [Description("")]
        Undefined,
        [Description("Certificate")]
        kDualUsage,
        [Description("Signing certificate")]
        kSignOnly,
        [Description("Encryption certificate")]
        kEncOnly
    }
}
