/*
 * Decides on Android whether an X.509 certificate is revoked or still usable. It first queries an
 * OCSP responder listed in the certificate and falls back to the certificate's CRL distribution
 * points when OCSP gives no verdict. IsCertRevoked and IsCertValid both call
 * ValidateSMIMECertificate, which runs CheckOCSP and then possibly CheckCRL. Those two pass their
 * outcome back through a shared ref validity value and an int reason code, and reason 256 is the
 * only signal that triggers the CRL fallback. Issuer certificates and CRLs are fetched with HTTP
 * GETs through DownloadData.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Android.App;
using Android.Content;
using Android.Content.PM;
using Android.Net;
using Android.OS;
using Java.Net;
using SBCustomCertStorage;
using SBHTTPOCSPClient;
using SBHTTPSClient;
using SBX509;
using SBX509Ext;
using ObteVo.Data;
using ObteVo.Helpers;
using ObteVo.IrpRef.Util;
using ObteVo.Service;
using ObteVo.Utils;
using Xamarin.Essentials;

namespace ObteVo.Droid.Service
{
    public class CertValidityHelper : ICertValidityHelper
    {
        static readonly string TAG = "CertValidityHelper";

        /// <summary>
        /// Reason codes written by the checks. IsCertRevoked treats only STATUS_INVALID as revoked,
        /// so STATUS_UNKNOWN or 0 (no verdict) count as not revoked.
        /// </summary>
        const int STATUS_VALID = 0, STATUS_INVALID = 2, STATUS_UNKNOWN = -99;

        public CertValidityHelper()
        {
        }

        /// <summary>
        /// Returns true only on a definite revocation: validation must fail and the reason must be
        /// STATUS_INVALID. An unreachable responder therefore reads as not revoked.
        /// </summary>
        public bool IsCertRevoked(TElX509Certificate telCert, string certPass)
        {
            int reason = 0;
            return !ValidateSMIMECertificate(telCert, ref reason) && reason == STATUS_INVALID;
        }

        /**Check OCSP, and then CRL
         * 
         */
        bool ValidateSMIMECertificate(TElX509Certificate certificate, ref int reason)
        {
            // Starts pessimistic, so any path that never sets validity ends as invalid.
            TSBCertificateValidity validity = TSBCertificateValidity.cvInvalid;
            try
            {
                CheckOCSP(certificate, ref validity, ref reason);
            }catch(Exception e)
            {
                // An OCSP exception is treated like "OCSP gave no verdict", so the finally block
                // falls back to the CRL.
                reason = 256;
                Log.E(e);
            }finally
            {
                // Runs in finally, so the fallback also happens after a logged OCSP exception.
                // Requiring reason 256 keeps a definite OCSP result (reason 0 or 2) from being
                // overridden by the CRL.
                if(validity != TSBCertificateValidity.cvOk && reason == 256)
                {
                    //OCSP failed, fallback to CRL
                    validity = TSBCertificateValidity.cvInvalid;
                    // Reset, so if CheckCRL throws, the result is cvInvalid with reason 0, which
                    // IsCertRevoked reads as not revoked.
                    reason = 0;
                    try
                    {
                        CheckCRL(certificate, ref validity, ref reason);
                    }
                    catch (Exception e)
                    {
                        Log.E(e);
                    }
                }
            }
            // Only cvOk counts as valid; a revoked, unknown or failed check all return false.
            return validity == TSBCertificateValidity.cvOk;
        }

        void CheckOCSP(TElX509Certificate cert, ref TSBCertificateValidity validity, ref int reason)
        {
            // Byte sequence compared with each Authority Information Access entry's access method;
            // an entry that matches supplies the URL sent to the OCSP client.
            var ADVANCED_CRYPTOKI = new byte[] { 0x2b, 0x06, 0x01, 0x05, 0x05, 0x07, 0x30, 0x01 };
            TElMemoryCertStorage certStorage = new TElMemoryCertStorage();
            
            // With no chain attached, the issuer certificate is downloaded, so the storage given
            // to the OCSP client holds the issuer as well as the certificate itself.
            if(cert.Chain == null)
            {
                //fetch the CA Cert if not in chain
                TElX509Certificate ca = DownloadCaCert(cert);
                // A downloaded CA with an empty common name is not added.
                if (ca != null && ca.SubjectName.CommonName.IsNotNullNorEmpty()) certStorage.Add(ca, false);
            }
            certStorage.Add(cert, false);

            // Entries are tried in order. The first matching entry that returns status 0 or 1
            // decides the result, and any other outcome moves on to the next entry.
            for(int i=0; i < cert.Extensions.AuthorityInformationAccess.Count; i++)
            {
                var ad = cert.Extensions.AuthorityInformationAccess.get_AccessDescriptions(i);
                if(ad.AccessMethod.SequenceEqual(ADVANCED_CRYPTOKI)) {
                    string ocspUrl = ad.AccessLocation.UniformResourceIdentifier;
                    //Initialize the OCSP Client:
                    TElHTTPOCSPClient ocspClient = new TElHTTPOCSPClient();
                    TElHTTPSClient httpClient = new TElHTTPSClient();
                    ocspClient.HTTPClient = httpClient;
                    ocspClient.URL = ocspUrl;
                    ocspClient.CertStorage = certStorage;
                    //Fire the OCSP Client:
                    short result = 2;
                    byte[] response = null;
                    ocspClient.PerformRequest(ref result, ref response);
                    if (result == 0)
                    {
                        // Status of the first certificate in the response. This code maps 1 to
                        // revoked and 0 to good; any other value falls through to the next entry.
                        short status = ocspClient.get_CertStatus(0);
                        if (status == 1)
                        {
                            validity = TSBCertificateValidity.cvInvalid;
                            reason = STATUS_INVALID;
                            return;
                        }else if(status == 0)
                        {
                            validity = TSBCertificateValidity.cvOk;
                            reason = STATUS_VALID;
                            return;
                        }
                    }
                }
            }
            // Reached when no entry matched or none gave 0 or 1. Reason 256 asks
            // ValidateSMIMECertificate to try the CRL.
            validity = TSBCertificateValidity.cvInvalid;
            reason = 256;
        }

        private TElX509Certificate DownloadCaCert(TElX509Certificate cert)
        {
            // Second byte sequence matched against access methods; the matching entry's URL is
            // where the issuer certificate is downloaded from. Only the first match is used, null
            // is returned when nothing matches, and download errors propagate to the caller.
            var AUTHORITY_KEY_ID = new byte[] { 0x2b, 0x06, 0x01, 0x05, 0x05, 0x07, 0x30, 0x02 };
            for (int i = 0; i < cert.Extensions.AuthorityInformationAccess.Count; i++)
            {
                var ad = cert.Extensions.AuthorityInformationAccess.get_AccessDescriptions(i);
                if(ad.AccessMethod.SequenceEqual(AUTHORITY_KEY_ID))
                {
                    string caUrl = ad.AccessLocation.UniformResourceIdentifier;
                    byte[] data = DownloadData(caUrl);
                    var caCert = new TElX509Certificate();
                    caCert.LoadFromBufferAuto(data, 0, data.Length, "");
                    return caCert;
                }
            }
            return null;
        }

        /// <summary>
        /// Reads the whole response body into memory. Any failure is logged and rethrown, so each
        /// caller chooses whether to continue or abort.
        /// </summary>
        private byte[] DownloadData(string caUrl)
        {
            Log.D(TAG + "-Download CRL: " + caUrl);            
            try
            {
                HttpURLConnection connection = GetConnection(caUrl);
                connection.Connect();
                Log.D(string.Format("{0}-Download CRL: response code: {1}", TAG, connection.ResponseCode));
                Stream input = connection.InputStream;
                using (MemoryStream ms = new MemoryStream())
                {
                    input.CopyTo(ms);
                    return ms.ToArray();
                }
            }
            catch(Exception e)
            {
                Log.E(TAG + "-Download CRL", e);
                throw;
            }
        }

        /// <summary>
        /// Connect and read timeouts of 5000 ms each, so an unreachable host fails within seconds
        /// instead of hanging the check.
        /// </summary>
        private HttpURLConnection GetConnection(string endpoint)
        {
            HttpURLConnection conn = new Java.Net.URL(endpoint).OpenConnection() as HttpURLConnection;
            conn.ConnectTimeout = 5000;
            conn.ReadTimeout = 5000;
            conn.RequestMethod = "GET";
            return conn;
        }
        
        /// <summary>
        /// Walks the distribution points in order, using only the first name of each. The first
        /// point whose list loads, verifies against the issuer and is searched decides the result.
        /// </summary>
        void CheckCRL(TElX509Certificate cert, ref TSBCertificateValidity validity, ref int reason)
        {
            for (int i = 0; i < cert.Extensions.CRLDistributionPoints.Count; i++)
            {
                TElGeneralNames dNames = cert.Extensions.CRLDistributionPoints.get_DistributionPoints(i).Name;
                if (dNames.Count >= 1)
                {
                    string caUrl = dNames.get_Names(0).UniformResourceIdentifier;
                    try
                    {
                        byte[] caData = DownloadData(caUrl);
                        var crl = new SBCRL.TElCertificateRevocationList();
                        // 0 means success, so a point is skipped only when both the binary load
                        // and the PEM load fail.
                        if (crl.LoadFromBuffer(caData) != 0 && crl.LoadFromBufferPEM(caData, "") != 0)
                        {
                            continue;
                        }
                        // The list counts only when the certificate's CA signed it.
                        TElX509Certificate ca = DownloadCaCert(cert);
                        // The issuer is downloaded again for each point tried. A missing issuer,
                        // or a nonzero Validate result, skips this list.
                        if (ca == null || crl.Validate(ca) != 0)
                        {
                            continue;
                        }
                        if (crl.IsPresent(cert))
                        {
                            validity = TSBCertificateValidity.cvInvalid;
                            reason = STATUS_INVALID;
                            return;
                        }
                        else
                        {
                            // Not present in a verified list means good, with reason STATUS_VALID.
                            validity = TSBCertificateValidity.cvOk;
                            reason = STATUS_VALID;
                        }
                        return;
                    }
                    catch (Exception e)
                    {
                        Log.E(e);
                        // Any download or parse failure moves on to the next distribution point.
                        continue;
                    }
                }
            }
            // No point gave a verdict. STATUS_UNKNOWN differs from 256 and from STATUS_INVALID, so
            // IsCertRevoked returns false.
            validity = TSBCertificateValidity.cvInvalid;
            reason = STATUS_UNKNOWN;
        }

        /// <summary>
        /// Alternative check using the platform X509Chain with online revocation for the end
        /// certificate only. It returns true only when Build succeeds and no ChainStatus entry is
        /// Revoked; a failed build or any exception returns false.
        /// </summary>
        private bool InbuiltProvider(TElX509Certificate telCert, string certPass)
        {
            System.Security.Cryptography.X509Certificates.X509Certificate2 x509Cert = CertHelper.TelXToX509(telCert, certPass);
            var chain = new System.Security.Cryptography.X509Certificates.X509Chain();
            chain.ChainPolicy.RevocationFlag = System.Security.Cryptography.X509Certificates.X509RevocationFlag.EndCertificateOnly;
            chain.ChainPolicy.RevocationMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.Online;
            chain.ChainPolicy.VerificationFlags = System.Security.Cryptography.X509Certificates.X509VerificationFlags.AllFlags;
            chain.ChainPolicy.VerificationTime = DateTime.Now;
            try { 
                if(chain.Build(x509Cert))
                {
                    foreach (X509ChainStatus item in chain.ChainStatus)
                    {
                        Log.D(item.Status.ToString());
                        if (item.Status == X509ChainStatusFlags.Revoked)
                            return false;
                    }
                    return true;
                }
            }
            catch (Exception ex)
            {
                Log.E(ex);
            }
            return false;
        }

        /// <summary>
        /// First rejects certificates expiring within certRenewalPeriod days. Example: with a
        /// period of 30 and NotAfter 20 days ahead, Compare is negative, so the method returns
        /// false; NotAfter exactly now+30 gives 0, also false. Otherwise the certificate is
        /// exported as PKCS#12 with an empty password, reloaded as a TElX509Certificate and checked
        /// through OCSP and then the CRL.
        /// </summary>
        public bool IsCertValid(System.Security.Cryptography.X509Certificates.X509Certificate2 cert, string email, int certRenewalPeriod)
        {
            if (DateTime.Compare(cert.NotAfter, DateTime.Now.AddDays(certRenewalPeriod)) < 1) return false;

            int reason = 0;
            var certTel = CertHelper.Pkcs12ToTelX509(cert.Export(System.Security.Cryptography.X509Certificates.X509ContentType.Pkcs12, ""), "");
            return ValidateSMIMECertificate(certTel, ref reason);
        }
    }
}
