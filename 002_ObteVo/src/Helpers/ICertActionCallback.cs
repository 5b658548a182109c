/*
 * Receives notice of a certificate deleted by email id, or an updated TCertificate.
 */
using System;
using ObteVo.Data.Table;

namespace ObteVo.Helpers
{
    public interface ICertActionCallback
    {
        void OnCertDeleted(String emailId);
        void OnCertUpdated(TCertificate tCert);
    }
}
