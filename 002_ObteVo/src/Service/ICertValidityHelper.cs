/*
 * Platform certificate checks: validity outside a renewal window, and revocation of a
 * TElX509Certificate.
 */
using System.Security.Cryptography.X509Certificates;
using SBX509;

namespace ObteVo.Service
{
    public interface ICertValidityHelper
    {
        bool IsCertValid(X509Certificate2 cert, string email, int certRenewalPeriod) ;
        bool IsCertRevoked(TElX509Certificate telCert, string certPass);
    }
}
