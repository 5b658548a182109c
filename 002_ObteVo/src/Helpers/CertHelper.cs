/*
 * Static helpers that build certificate signing requests, convert certificates between the
 * SecureBlackbox TElX509Certificate form and the .NET X509Certificate2 form through PKCS#12
 * buffers, keep them as Base64 text in Xamarin SecureStorage, and classify them by key usage.
 * CreateCsr and CreateCsrRequest generate a key pair and a subject from address-book data.
 * ParseCert later joins the issued certificate with the saved private key. GetCertType reads back
 * the key-usage combinations that CreateCsrRequest writes, and IsSigningCert and IsEncryptionCert
 * build on it. GetDisplayCert and CheckAndUpdateCertStatus choose and recheck a contact's
 * certificates, and ParseQrCode derives login credentials from a QR payload with a local
 * PBKDF2-SHA256.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using Xamarin.Essentials;
using System.Security.Cryptography;
using System.IO;
using System.Text;

using SecureBlackbox.HTTP;
using SecureBlackbox.Base;
using SecureBlackbox.SSLClient;
using SecureBlackbox.SSLCommon;
using SecureBlackbox.OCSP;

using SBPKCS10;
using SBX509;
using SBX509Ext;
using SBStrUtils;
using SBASN1;
using SBConstants;
using SBUtils;
using SBOCSPClient;

using ObteVo.IrpRef.Model;
using ObteVo.IrpRef.Util;
using ObteVo.Utils;
using ObteVo.Service;
using ObteVo.Data.Manager;
using ObteVo.Data.Table;

using Xamarin.Forms;
using ObteVo.Data.UI;
using ObteVo.Droid;

namespace ObteVo.Helpers
{
    public static class CertHelper
    {
        /// <summary>
        /// Builds and signs a CSR with a new RSA 2048 key and a SHA-256 signature. Only non-empty
        /// address fields become subject attributes. The mail value is used four ways: as the email
        /// attribute, as an RFC 822 subject alternative name, as the user id and as the common
        /// name, so model.CommonName is not used here. Email protection is always requested, and
        /// key usage follows smCertType.
        /// </summary>
        public static TElCertificateRequest CreateCsrRequest(Addressbook model, SMCertificateType smCertType )
        {
            TElCertificateRequest certRequest = new TElCertificateRequest();

            if (model.CountryCode.IsNotNullNorEmpty())
                certRequest.Subject.Add(SBConstants.__Global.SB_CERT_OID_COUNTRY, SBStrUtils.__Global.StrToUTF8(model.CountryCode), 0);
            if (model.State.IsNotNullNorEmpty())
                certRequest.Subject.Add(SBConstants.__Global.SB_CERT_OID_STATE_OR_PROVINCE, SBStrUtils.__Global.StrToUTF8(model.State), 0);
            if (model.Locality.IsNotNullNorEmpty())
                certRequest.Subject.Add(SBConstants.__Global.SB_CERT_OID_LOCALITY, SBStrUtils.__Global.StrToUTF8(model.Locality), 0);
            if (model.OrganizationUnit.IsNotNullNorEmpty())
                certRequest.Subject.Add(SBConstants.__Global.SB_CERT_OID_ORGANIZATION_UNIT, SBStrUtils.__Global.StrToUTF8(model.OrganizationUnit), 0);
            if (model.Organization.IsNotNullNorEmpty())
                certRequest.Subject.Add(SBConstants.__Global.SB_CERT_OID_ORGANIZATION, SBStrUtils.__Global.StrToUTF8(model.Organization), 0);
            if (model.Mail.IsNotNullNorEmpty())
            {
                certRequest.Subject.Add(SBConstants.__Global.SB_CERT_OID_EMAIL, SBStrUtils.__Global.StrToUTF8(model.Mail), 0);

                // The new entry is filled in place through the index that Add returns.
                // IncludeSubjectAltName is OR'ed into Included so that bits already set are kept.
                TElGeneralNames name = certRequest.Extensions.SubjectAlternativeName.Content;
                int index = name.Add();
                TElGeneralName gName = name.get_Names(index);
                gName.NameType = TSBGeneralName.gnRFC822Name;
                gName.RFC822Name = model.Mail;
                certRequest.Extensions.Included = certRequest.Extensions.Included | IncludeSubjectAltName;

                certRequest.Subject.Add(SBConstants.__Global.SB_CERT_OID_USER_ID, SBStrUtils.__Global.StrToUTF8(model.Mail), 0);

                certRequest.Subject.Add(SBConstants.__Global.SB_CERT_OID_COMMON_NAME, SBStrUtils.__Global.StrToUTF8(model.Mail), 0);
            }

            if (model.JabberId.IsNotNullNorEmpty())
            {
                // The Jabber id goes into the request twice. It becomes an other-name SAN entry
                // whose value is a UTF-8 ASN.1 string, and a subject attribute under the XMPP
                // address OID holding the raw string bytes. If mail was also set, this adds a
                // second entry to the same SAN list.
                TElGeneralNames name = certRequest.Extensions.SubjectAlternativeName.Content;
                int index = name.Add();
                TElGeneralName gName = name.get_Names(index);
                gName.NameType = TSBGeneralName.gnOtherName;
                TElOtherName on = gName.OtherName;
                on.OID = SBStrUtils.__Global.StrToOID("1.3.6.1.5.5.7.8.5");
                on.Value = SBASN1.__Global.WriteUTF8String(model.JabberId);

                //https://datatracker.ietf.org/doc/draft-josefsson-pkix-xmpp-cert-san/
                byte[] XmppAddress_OID = SBStrUtils.__Global.StrToOID("1.3.6.1.4.1.250.1.57");
                certRequest.Subject.Add(XmppAddress_OID, SBUtils.__Global.BytesOfString(model.JabberId), 0);
                
            }
            // GetCertType reads these same combinations back. A kSignOnly request is later
            // reported as kSignOnly, a kEncOnly request as kEncOnly, and the fallback branch as
            // kDualUsage.
            if (smCertType == SMCertificateType.kSignOnly)
            {
                certRequest.Extensions.KeyUsage.DigitalSignature = true;
                certRequest.Extensions.KeyUsage.NonRepudiation = true;
            }
            else if (smCertType == SMCertificateType.kEncOnly)
            {
                certRequest.Extensions.KeyUsage.KeyEncipherment = true;
            }
            else //  KEY_USG_KEY_ENCIPHERMENT_DIGITAL_SIGNATURE
            {
                certRequest.Extensions.KeyUsage.DigitalSignature = true;
                certRequest.Extensions.KeyUsage.KeyEncipherment = true;
            }

            certRequest.Extensions.ExtendedKeyUsage.EmailProtection = true;
            certRequest.Extensions.Included = certRequest.Extensions.Included | IncludeKeyUsage |
                                IncludeExtendedKeyUsage;

            certRequest.Generate(
                AlgorithmRsa,
                2048,
                SignatureSha256Rsa);

            return certRequest;
        }

        /// <summary>
        /// Maps a server Message into an Addressbook and calls the private CreateCsr with the
        /// default algorithm, which gives an RSA 2048 key. The id is the first element of UserId.
        /// Returns the PEM CSR and the PEM private key encrypted with password.
        /// </summary>
        public static Tuple<byte[], byte[]> CreateCsr(string password, Message uInfo)
        {
            var model = new Addressbook
            {
                CommonName = uInfo.Common_Name,
                CountryCode = uInfo.Country_Code,
                State = uInfo.StateOrProvince,
                Locality = uInfo.Locality,
                OrganizationUnit = uInfo.Organization_Unit,
                Organization = uInfo.Organization,
                Mail = uInfo.EmailAddress,
                id = uInfo.UserId[0]
            };

            return CreateCsr(model, password);
        }

        /// <summary>
        /// Differs from CreateCsrRequest in three ways. Fields are skipped only when null, so empty
        /// strings still become subject attributes. Common name and user id come from their own
        /// fields, not from mail. No key usage extensions are set. The algorithm string picks key
        /// type and size: "ECC/384" gives a 384-bit ECC key, and an empty or unknown string falls
        /// back to RSA 2048. Every ECC choice signs with SHA-256 ECDSA.
        /// </summary>
        private static Tuple<byte[], byte[]> CreateCsr(Addressbook model, string password, string algorithm = "")
        {
            TElCertificateRequest certRequest = new TElCertificateRequest();

            if (model.CountryCode != null)
                certRequest.Subject.Add(SBConstants.__Global.SB_CERT_OID_COUNTRY, SBStrUtils.__Global.StrToUTF8(model.CountryCode), 0);
            if (model.State != null)
                certRequest.Subject.Add(SBConstants.__Global.SB_CERT_OID_STATE_OR_PROVINCE, SBStrUtils.__Global.StrToUTF8(model.State), 0);
            if (model.Locality != null)
                certRequest.Subject.Add(SBConstants.__Global.SB_CERT_OID_LOCALITY, SBStrUtils.__Global.StrToUTF8(model.Locality), 0);
            if (model.OrganizationUnit != null)
                certRequest.Subject.Add(SBConstants.__Global.SB_CERT_OID_ORGANIZATION_UNIT, SBStrUtils.__Global.StrToUTF8(model.OrganizationUnit), 0);
            if (model.Organization != null)
                certRequest.Subject.Add(SBConstants.__Global.SB_CERT_OID_ORGANIZATION, SBStrUtils.__Global.StrToUTF8(model.Organization), 0);

            if (model.Mail != null)
            {
                certRequest.Subject.Add(SBConstants.__Global.SB_CERT_OID_EMAIL, SBStrUtils.__Global.StrToUTF8(model.Mail), 0);

                TElGeneralNames name = certRequest.Extensions.SubjectAlternativeName.Content;
                int index = name.Add();
                TElGeneralName gName = name.get_Names(index);
                gName.NameType = TSBGeneralName.gnRFC822Name;
                gName.RFC822Name = model.Mail;
                certRequest.Extensions.Included = certRequest.Extensions.Included | IncludeSubjectAltName;
            }

            if (model.id != null)
                certRequest.Subject.Add(SBConstants.__Global.SB_CERT_OID_USER_ID, SBStrUtils.__Global.StrToUTF8(model.id), 0);
            if (model.CommonName != null)
                certRequest.Subject.Add(SBConstants.__Global.SB_CERT_OID_COMMON_NAME, SBStrUtils.__Global.StrToUTF8(model.CommonName), 0);

            if (model.JabberId != null)
            {
                TElGeneralNames name = certRequest.Extensions.SubjectAlternativeName.Content;
                int index = name.Add();
                TElGeneralName gName = name.get_Names(index);
                gName.NameType = TSBGeneralName.gnOtherName;
                TElOtherName on = gName.OtherName;
                on.OID = SBStrUtils.__Global.StrToOID("1.3.6.1.5.5.7.8.5");
                on.Value = SBASN1.__Global.WriteUTF8String(model.JabberId);

                //https://datatracker.ietf.org/doc/draft-josefsson-pkix-xmpp-cert-san/
                byte[] XmppAddress_OID = SBStrUtils.__Global.StrToOID("1.3.6.1.4.1.250.1.57");
                certRequest.Subject.Add(XmppAddress_OID, SBUtils.__Global.BytesOfString(model.JabberId), 0);
            }

            switch (algorithm)
            {
                case "RSA/2048":
                    certRequest.Generate(
                        AlgorithmRsa,
                        2048,
                        SignatureSha256Rsa);
                    break;
                case "RSA/4096":
                    certRequest.Generate(
                        AlgorithmRsa,
                        4096,
                        SignatureSha256Rsa);
                    break;
                case "ECC/256":
                    certRequest.Generate(
                        AlgorithmEcc,
                        256,
                        SignatureSha256Ecdsa);
                    break;
                case "ECC/384":
                    certRequest.Generate(
                        AlgorithmEcc,
                        384,
                        SignatureSha256Ecdsa);
                    break;
                case "ECC/521":
                    certRequest.Generate(
                        AlgorithmEcc,
                        521,
                        SignatureSha256Ecdsa);
                    break;
                default:
                    certRequest.Generate(
                        AlgorithmRsa,
                        2048,
                        SignatureSha256Rsa);
                    break;
            }

            // Both outputs are PEM, and the key is written encrypted with password. model.Pkcs12
            // receives the same PEM key as ASCII text.
            certRequest.SaveToBufferPEM(out byte[] csrPem);
            certRequest.SaveKeyToBufferPEM(out byte[] pk_buf, password);

            certRequest.PreserveKeyMaterial = true;

            model.Pkcs12 = System.Text.Encoding.ASCII.GetString(pk_buf);

            return new Tuple<byte[], byte[]>(csrPem, pk_buf);
        }

        /// <summary>
        /// Rebuilds a full certificate from the server's certificate text and the private key saved
        /// by CreateCsr. The &amp;#13 and &amp;#10 markers are turned back into CR and LF, which
        /// undoes ByteToBase64. Returns null when the text is empty, when the certificate does not
        /// load, or when the key fails to load with passphrase. Otherwise returns the parsed
        /// certificate and a Base64 PKCS#12 protected by passphrase.
        /// </summary>
        public static Tuple<TElX509Certificate, string> ParseCert(string usrId, Message certMsg, string passphrase, byte[] pkBuff)
        {
            string prefCert = certMsg.Certificate.Replace("&#13", "\r").Replace("&#10", "\n");

            if (prefCert.IsNullOrEmpty())
            {
                Log.D(TAG, "certificate is empty: " + usrId);
                return null;
            }

            Tuple<TElX509Certificate, string> retTuple = null;

            TElX509Certificate cert = ConvertB64ToTelCert(prefCert, passphrase);

            if (cert != null)
            {
                Log.D(TAG, "certificate loaded successfully: " + usrId);

                if (cert.LoadKeyFromBufferAuto(pkBuff, 0, pkBuff.Length, passphrase) == 0)
                {
                    Log.D(TAG, "private key loaded successfully: " + usrId);

                    // Two-pass export: the first call, with a zero-length buffer, reports the
                    // needed size through allLen. The buffer is then allocated at that size, and
                    // the second call fills it.
                    int allLen = 0;
                    byte[] emptyBuff = new byte[allLen];

                    cert.SaveToBufferPFX(ref emptyBuff, 0, ref allLen, passphrase);

                    emptyBuff = new byte[allLen];

                    cert.SaveToBufferPFX(ref emptyBuff, 0, ref allLen, passphrase);

                    // The PFX is reloaded as an X509Certificate2 and exported again with the same
                    // passphrase before ByteToBase64 encodes it.
                    X509Certificate2 xc2 = new X509Certificate2(emptyBuff, passphrase, X509KeyStorageFlags.MachineKeySet);

                    byte[] publicExpBuffer = xc2.Export(X509ContentType.Pkcs12, passphrase);

                    retTuple = new Tuple<TElX509Certificate, string>(cert, ByteToBase64(publicExpBuffer));
                }
            }

            return retTuple;
        }

        /// <summary>
        /// Exports cert and its key to PFX, using the key and certificate encryption identifiers
        /// defined below. Then reloads it as an X509Certificate2 with the same passphrase in the
        /// machine key set.
        /// </summary>
        public static X509Certificate2 TelXToX509(TElX509Certificate cert, string passphrase = "")
        {
            cert.SaveToBufferPFX(out byte[] buffer, passphrase, PfxKeyEncryptionAlgorithm, PfxCertEncryptionAlgorithm);
            return new X509Certificate2(buffer, passphrase, X509KeyStorageFlags.MachineKeySet);
        }

        /// <summary>
        /// Decodes Base64 PKCS#12 text, such as values written by SaveCertToSecureStorage, after
        /// ReplaceLineFeedCharacters. Invalid Base64 throws FormatException here, and
        /// GetCertFromSecureStorageToX509 catches it.
        /// </summary>
        public static X509Certificate2 Pkcs12ToX509(string pkcs12Content, string passphrase)
        {
            pkcs12Content = pkcs12Content.ReplaceLineFeedCharacters();

            var pkcsBytes = Convert.FromBase64String(pkcs12Content);

            return ByteToX509(pkcsBytes, passphrase);
        }

        public static X509Certificate2 ByteToX509(byte[] pcs12Bytes, string passphrase)
        {
            return new X509Certificate2(pcs12Bytes, passphrase, X509KeyStorageFlags.MachineKeySet);
        }

        /// <summary>
        /// Text overload: the same Base64 handling as Pkcs12ToX509, then the byte overload. A
        /// decoding error is thrown from here, because only the byte overload catches exceptions.
        /// </summary>
        public static TElX509Certificate Pkcs12ToTelX509(string pkcs12Content, string passphrase = "")
        {
            pkcs12Content = pkcs12Content.ReplaceLineFeedCharacters();

            var pkcsBytes = Convert.FromBase64String(pkcs12Content);

            return Pkcs12ToTelX509(pkcsBytes, passphrase);
        }

        /// <summary>
        /// Returns null both when LoadFromBufferPFX reports a non-zero result and when it throws; a
        /// thrown exception is logged.
        /// </summary>
        public static TElX509Certificate Pkcs12ToTelX509(byte[] pkcs12Content, string passphrase)
        {
            try
            {
                TElX509Certificate tElX509Certificate = new TElX509Certificate();

                if (tElX509Certificate.LoadFromBufferPFX(pkcs12Content, passphrase) != 0)
                {
                    return null;
                }

                return tElX509Certificate;
            }
            catch (Exception e)
            {
                Log.E(TAG, e);
            }

            return null;
        }

        /// <summary>
        /// Decodes the Base64 text and loads the bytes with LoadFromBuffer. GetCertType and
        /// GetDisplayCert use it to test whether stored certificate text parses.
        /// </summary>
        public static TElX509Certificate CertToTelX509(string certContent)
        {
            certContent = certContent.ReplaceLineFeedCharacters();

            var pkcsBytes = Convert.FromBase64String(certContent);

            return CertToTelX509(pkcsBytes);
        }

        /// <summary>
        /// Any exception while loading is logged and turned into null, which GetDisplayCert treats
        /// as an unusable certificate.
        /// </summary>
        public static TElX509Certificate CertToTelX509(byte[] certContent)
        {
            try
            {
                TElX509Certificate tElX509Certificate = new TElX509Certificate();

                tElX509Certificate.LoadFromBuffer(certContent);

                return tElX509Certificate;
            }
            catch (Exception e)
            {
                Log.E(TAG, e);
            }

            return null;
        }

        /// <summary>
        /// Converts through a PKCS#12 export with an empty password, so the private key comes along
        /// whenever the export includes it.
        /// </summary>
        public static TElX509Certificate X509ToTelX509(X509Certificate2 cert)
        {
            return Pkcs12ToTelX509(cert.Export(X509ContentType.Pkcs12, ""), "");
        }

        /// <summary>
        /// Extension method that exports only the public certificate (X509ContentType.Cert), so the
        /// result holds no private key. Load failures are logged and return null.
        /// </summary>
        public static TElX509Certificate X509ToTelX509Cert(this X509Certificate2 cert)
        {
            byte[] buffer = cert.Export(X509ContentType.Cert);

            try
            {
                TElX509Certificate tElX509Certificate = new TElX509Certificate();

                tElX509Certificate.LoadFromBufferAuto(buffer, 0, buffer.Length, "");

                return tElX509Certificate;
            }
            catch (Exception e)
            {
                Log.E(TAG, e);
            }

            return null;
        }

        /// <summary>
        /// Blocks on the async read through Result, then parses the stored Base64 PKCS#12. Any
        /// exception is logged and yields null.
        /// </summary>
        public static TElX509Certificate GetCertFromSecureStorage(string key, string passphrase = "")
        {
            try
            {
                return Pkcs12ToTelX509(SecureStorage.GetAsync(key).Result, passphrase);
            }
            catch (Exception e)
            {
                Log.E(TAG, e);
            }

            return null;
        }

        public static X509Certificate2 GetCertFromSecureStorageToX509(string key, string passphrase = "")
        {
            try
            {
                return Pkcs12ToX509(SecureStorage.GetAsync(key).Result, passphrase);
            }
            catch (Exception e)
            {
                Log.E(TAG, e);
            }

            return null;
        }

        /// <summary>
        /// Unlike the certificate readers, this method and RemoveDataFromSecureStorage let
        /// exceptions through. Remove returns whether SecureStorage removed an entry.
        /// </summary>
        public static string GetDataFromSecureStorage(string key)
        {
            return SecureStorage.GetAsync(key).Result;
        }

        public static bool RemoveDataFromSecureStorage(string key)
        {
            return SecureStorage.Remove(key);
        }

        /// <summary>
        /// Stores the certificate as Base64 PKCS#12 under an empty password, the form
        /// GetCertFromSecureStorage reads with its default passphrase.
        /// </summary>
        public static void SaveCertToSecureStorage(this X509Certificate2 cert, string key)
        {
            SaveDataToSecureStorage(Convert.ToBase64String(cert.Export(X509ContentType.Pkcs12, "")), key);
        }

        /// <summary>
        /// Uses the same stored format as the X509Certificate2 overload, built from
        /// ConvertTelXToByte.
        /// </summary>
        public static void SaveCertToSecureStorage(TElX509Certificate cert, string key)
        {
            SaveDataToSecureStorage(Convert.ToBase64String(ConvertTelXToByte(cert)), key);
        }

        public static void SaveDataToSecureStorage(string data, string key)
        {
            SecureStorage.SetAsync(key, data);
        }

        /// <summary>
        /// Returns a five-digit code from 10000 to 99998. Four random bytes are read as an unsigned
        /// int, reduced modulo 89999, then offset by 10000. For example, 100000 % 89999 = 10001,
        /// which gives 20001.
        /// </summary>
        public static int GetRandomCode()
        {
            using (RandomNumberGenerator random = RandomNumberGenerator.Create())
            {
                byte[] randomBytes = new byte[4];
                random.GetBytes(randomBytes);

                return 10000 + (int)(BitConverter.ToUInt32(randomBytes, 0) % 89999);
            }
        }

        /// <summary>
        /// Returns the certificate and its key as a PFX protected by passPhrase, sized with the
        /// same two-pass pattern as ParseCert.
        /// </summary>
        public static byte[] AddPassPhraseToCert(TElX509Certificate iCert, string passPhrase)
        {
            int dataLen = 0;
            byte[] rawData = new byte[dataLen];

            iCert.SaveToBufferPFX(ref rawData, 0, ref dataLen, passPhrase);

            rawData = new byte[dataLen];

            iCert.SaveToBufferPFX(ref rawData, 0, ref dataLen, passPhrase);

            return rawData;
        }

        /// <summary>
        /// Performs the same PFX export, then re-exports through X509Certificate2 and ByteToBase64.
        /// The result is in the same form as the second value ParseCert returns.
        /// </summary>
        public static string AddPassPhraseToCertExportB64(TElX509Certificate iCert, string passPhrase)
        {
            int dataLen = 0;
            byte[] rawData = new byte[dataLen];

            iCert.SaveToBufferPFX(ref rawData, 0, ref dataLen, passPhrase);

            rawData = new byte[dataLen];

            iCert.SaveToBufferPFX(ref rawData, 0, ref dataLen, passPhrase);

            X509Certificate2 x509ClinetCert2 = new X509Certificate2(rawData, passPhrase, X509KeyStorageFlags.MachineKeySet);

            byte[] publicExpBuffer = x509ClinetCert2.Export(X509ContentType.Pkcs12, passPhrase);

            return ByteToBase64(publicExpBuffer);
        }

        /// <summary>
        /// PFX bytes under an empty password, as used when saving to secure storage.
        /// </summary>
        public static byte[] ConvertTelXToByte(TElX509Certificate iCert)
        {
            return AddPassPhraseToCert(iCert, "");
        }

        /// <summary>
        /// Base64 with CR and LF replaced by the markers &amp;#13 and &amp;#10; ParseCert turns
        /// them back into line breaks.
        /// </summary>
        public static string ByteToBase64(byte[] pkData)
        {
            return Convert.ToBase64String(pkData).Replace("\r", "&#13").Replace("\n", "&#10");
        }

        /// <summary>
        /// Expects at least two dash-separated parts: the Base64 salt first, then the
        /// Base64-encoded user id; any later parts are ignored. The password is PBKDF2-SHA256 of
        /// the id's ASCII bytes, with 64000 iterations and 32 output bytes. Returns null for empty
        /// input, for fewer than two parts, or for any decoding or derivation error.
        /// </summary>
        public static IrpCredential ParseQrCode(string qrCode)
        {
            if (qrCode.IsNullOrEmpty())
            {
                return null;
            }

            var strings = qrCode.Split('-');

            if (strings.Length < 2)
            {
                return null;
            }

            try
            {
                string id = Extensions.Base64Decode(strings[1]);
                byte[] saltBytes = Convert.FromBase64String(strings[0]);

                // PBKDF for provided id and salt, result in 64 byte password. split them to have 24byte pass
                String hash = BitConverter.ToString(PBKDF2Sha256GetBytes(Encoding.ASCII.GetBytes(id), saltBytes, 64000, 32)).Replace("-", "");
                // 32 bytes give 64 hex digits. Digits 0-23 and 40-63 are kept and 24-39 are
                // dropped, so the password is 48 lowercase hex characters.
                hash = hash.Substring(0, 24) + hash.Substring(40, 24);
                hash = hash.ToLower();

                return new IrpCredential() { UserName = id, Password = hash };

            }
            catch (Exception e)
            {
                Log.E(TAG, e);
            }

            return null;
        }

        /// <summary>
        /// Each output block chains HMACs. U1 = HMAC(salt followed by the block number), Uj =
        /// HMAC(Uj-1), and the block is the XOR of all iterationCount values. The blocks are joined
        /// and cut to dklen.
        /// </summary>
        private static byte[] PBKDF2Sha256GetBytes(byte[] password, byte[] salt, int iterationCount, int dklen)
        {
            using (HMACSHA256 hmac = new HMACSHA256(password))
            {
                // hashLength is 32 for SHA-256; rounding up matters only for hash sizes that are
                // not whole bytes. keyLength becomes the block count after the rounding below. For
                // example, dklen 32 needs one block, while dklen 40 needs two, and the last 24
                // bytes of the second block are discarded.
                int hashLength = hmac.HashSize / 8;
                if ((hmac.HashSize & 7) != 0)
                    hashLength++;
                int keyLength = dklen / hashLength;

                // Rejects negative lengths and lengths beyond 0xFFFFFFFF blocks, the range of the
                // four-byte block counter.
                if ((long)dklen > (0xFFFFFFFFL * hashLength) || dklen < 0)
                    throw new ArgumentOutOfRangeException("dklen");

                if (dklen % hashLength != 0)
                    keyLength++;

                byte[] extendedkey = new byte[salt.Length + 4];
                Buffer.BlockCopy(salt, 0, extendedkey, 0, salt.Length);

                using (var ms = new MemoryStream())
                {
                    for (int i = 0; i < keyLength; i++)
                    {
                        // Block numbers start at 1 and are written big-endian after the salt. The
                        // four bytes are cleared after hashing and rewritten for the next block.
                        extendedkey[salt.Length] = (byte)(((i + 1) >> 24) & 0xFF);
                        extendedkey[salt.Length + 1] = (byte)(((i + 1) >> 16) & 0xFF);
                        extendedkey[salt.Length + 2] = (byte)(((i + 1) >> 8) & 0xFF);
                        extendedkey[salt.Length + 3] = (byte)(((i + 1)) & 0xFF);

                        byte[] u = hmac.ComputeHash(extendedkey);
                        Array.Clear(extendedkey, salt.Length, 4);
                        // f starts as the same array as U1. Each later ComputeHash returns a new
                        // array, so f builds up the XOR without being overwritten.
                        byte[] f = u;

                        for (int j = 1; j < iterationCount; j++)
                        {
                            u = hmac.ComputeHash(u);
                            for (int k = 0; k < f.Length; k++)
                            {
                                f[k] ^= u[k];
                            }
                        }
                        // Each block's arrays are zeroed once the block is written. After dk is
                        // copied out, the stream contents are overwritten with zeros.
                        ms.Write(f, 0, f.Length);
                        Array.Clear(u, 0, u.Length);
                        Array.Clear(f, 0, f.Length);
                    }

                    byte[] dk = new byte[dklen];
                    ms.Position = 0;
                    ms.Read(dk, 0, dklen);

                    ms.Position = 0;
                    for (long i = 0; i < ms.Length; i++)
                    {
                        ms.WriteByte(0);
                    }

                    Array.Clear(extendedkey, 0, extendedkey.Length);

                    return dk;
                }
            }
        }

        /// <summary>
        /// Returns the ASCII bytes of the text after ReplaceLineFeedCharacters, with no Base64
        /// decoding, so LoadFromBufferAuto receives the text itself.
        /// </summary>
        public static byte[] Base64ToBytes(string b64Value)
        {
            string certString = b64Value.ReplaceLineFeedCharacters();

            return Encoding.ASCII.GetBytes(certString);
        }

        /// <summary>
        /// Returns null when LoadFromBufferAuto reports any non-zero result. password is passed
        /// through unchanged and may be null.
        /// </summary>
        public static TElX509Certificate ConvertB64ToTelCert(string b64Cert, string password = null)
        {
            var data = Base64ToBytes(b64Cert);

            TElX509Certificate cert = new TElX509Certificate();

            int result = cert.LoadFromBufferAuto(data, 0, data.Length, password);

            if (result == 0)
            {
                return cert;
            }

            return null;
        }

        /// <summary>
        /// Empty input gives Undefined; text that fails to parse also ends as Undefined through the
        /// null check in the TElX509Certificate overload.
        /// </summary>
        public static SMCertificateType GetCertType(string certStr)
        {
            if (certStr.IsNullOrEmpty())
            {
                return SMCertificateType.Undefined;
            }

            return GetCertType(CertHelper.CertToTelX509(certStr));
        }

        /// <summary>
        /// Converts through a PKCS#12 round trip with X509ToTelX509; a failed conversion gives
        /// Undefined.
        /// </summary>
        public static SMCertificateType GetCertType(X509Certificate2 x509Cert)
        {
            if (x509Cert == null)
            {
                return SMCertificateType.Undefined;
            }

            return GetCertType(CertHelper.X509ToTelX509(x509Cert));
        }

        /// <summary>
        /// Every type requires email protection. The checks run in order, so a certificate with
        /// digital signature, non-repudiation and key encipherment is kDualUsage. Digital signature
        /// alone, without non-repudiation or key encipherment, falls through to Undefined.
        /// </summary>
        public static SMCertificateType GetCertType(TElX509Certificate Certificate)
        {
            if (Certificate == null)
            {
                return SMCertificateType.Undefined;
            }

            if (Certificate.Extensions.ExtendedKeyUsage.EmailProtection)
            {
                if (Certificate.Extensions.KeyUsage.DigitalSignature && Certificate.Extensions.KeyUsage.KeyEncipherment)
                {
                    return SMCertificateType.kDualUsage;
                }
                else if (Certificate.Extensions.KeyUsage.DigitalSignature && Certificate.Extensions.KeyUsage.NonRepudiation)
                {
                    return SMCertificateType.kSignOnly;
                }
                else if (Certificate.Extensions.KeyUsage.KeyEncipherment)
                {
                    return SMCertificateType.kEncOnly;
                }
            }

            return SMCertificateType.Undefined;
        }

        /**
         * sort and get certificate ordered by date and signing first for sender UI
         */
        public static TCertificate GetDisplayCert(CertificateCardItem certCard)
        {
            bool signAdded = false, encryptAdded = false;

            List<TCertificate> certificates = certCard.Certificates;

            certificates.Sort(new DbCertSorter());

            foreach (var c in certificates)
            {
                if (!c.certificate.IsNullOrEmpty() && c.status == 0 && CertToTelX509(c.certificate) != null)
                {
                    if (!signAdded && c.IsSigningCert())
                    {
                        signAdded = true;

                        if (!Extensions.IsSameTCertificate(certCard.SigningCert, c))
                        {
                            certCard.SigningCert = c;
                        }
                    }

                    if (!encryptAdded && c.IsEncryptionCert())
                    {
                        encryptAdded = true;

                        if (!Extensions.IsSameTCertificate(certCard.EncryptionCert, c))
                        {
                            certCard.EncryptionCert = c;
                        }
                    }

                    if (signAdded && encryptAdded)
                    {
                        return DateTime.Compare(certCard.SigningCert.validityTime.ToDateTime(), certCard.EncryptionCert.validityTime.ToDateTime()) >= 0 ? certCard.EncryptionCert : certCard.SigningCert;
                    }
                }
            }

            // Reached when a usable signing or encryption certificate is missing. The first sorted
            // certificate is marked expired with a generic not-found message, and this marking
            // stays on that object even if resultCert is replaced below.
            var resultCert = certificates.FirstOrDefault();

            resultCert.validityColor = "CertExpired".ToColor();
            resultCert.validityStatus = ValidityStatus.EXPIRED;
            resultCert.validityInfo = SixResources.ErrValidCertNotFound;

            // A missing role falls back to the first certificate of that role, whatever its status
            // or whether it parses. The encryption step runs last, so when both fallbacks exist
            // the encryption certificate is returned. When neither exists, the first certificate
            // ends with the encryption not-found message.
            if (!signAdded)
            {
                certCard.SigningCert = certificates.FirstOrDefault(c => c.IsSigningCert());

                if (certCard.SigningCert == null)
                {
                    resultCert.validityInfo = SixResources.ErrValidSignCertNotFound;
                }
                else
                {
                    resultCert = certCard.SigningCert;
                }

            }

            if (!encryptAdded)
            {
                certCard.EncryptionCert = certificates.FirstOrDefault(c => c.IsEncryptionCert());

                if (certCard.EncryptionCert == null)
                {
                    resultCert.validityInfo = SixResources.ErrValidEncCertNotFound;
                }
                else
                {
                    resultCert = certCard.EncryptionCert;
                }
            }


            return resultCert;
        }

        /// <summary>
        /// True for kDualUsage or kEncOnly; each call converts the certificate through PKCS#12.
        /// </summary>
        public static bool IsEncryptionCert(X509Certificate2 cert)
        {
            var certType = CertHelper.GetCertType(cert);
            return certType == SMCertificateType.kDualUsage || certType == SMCertificateType.kEncOnly;
        }

        /// <summary>
        /// True for kDualUsage or kSignOnly, using the same conversion as IsEncryptionCert.
        /// </summary>
        public static bool IsSigningCert(X509Certificate2 cert)
        {
            var certType = CertHelper.GetCertType(cert);
            return certType == SMCertificateType.kDualUsage || certType == SMCertificateType.kSignOnly;
        }

        /// <summary>
        /// Rechecks every certificate returned by GetValidCerts, resolving the platform
        /// ICertValidityHelper once and sharing it.
        /// </summary>
        internal static void CheckAndUpdateCertStatus()
        {
            var validityHelper = DependencyService.Get<ICertValidityHelper>();

            CertificateManager.Instance.GetValidCerts().ForEach(iCert => CheckAndUpdateCertStatus(iCert, validityHelper));
        }

        /// <summary>
        /// A certificate with remainingDays of 0 or less is marked expired without a revocation
        /// check. Otherwise the platform helper checks revocation, and is resolved here when none
        /// was passed in. Only expired or revoked results are written: first to the UI card through
        /// App.INSTANCE, then to the store by id.
        /// </summary>
        internal static void CheckAndUpdateCertStatus(TCertificate iCert, ICertValidityHelper validityHelper = null)
        {
            CertStatus certStatus = CertStatus.VALID;

            if (iCert.remainingDays <= 0)
            {
                Log.D(nameof(CheckAndUpdateCertStatus), $"Expired: {iCert}");
                certStatus = CertStatus.EXPIRED;
            }
            else
            {
                if (validityHelper is null)
                {
                    validityHelper = DependencyService.Get<ICertValidityHelper>();
                }

                var teleCert = CertToTelX509(iCert.certificate);

                if (validityHelper.IsCertRevoked(teleCert, ""))
                {
                    Log.D(nameof(CheckAndUpdateCertStatus), $"Revoked: {iCert}");
                    certStatus = CertStatus.REVOKED;
                }
            }

            if (certStatus != CertStatus.VALID)
            {
                App.INSTANCE.UpdateCertCardStatus(iCert, certStatus);

                CertificateManager.Instance.UpdateStatus(iCert.id, certStatus);
            }
        }

        /// <summary>
        /// Bit flags OR'ed into Extensions.Included alongside the extension being filled in.
        /// </summary>
        private const int IncludeKeyUsage = 4;
        private const int IncludeSubjectAltName = 64;
        private const int IncludeExtendedKeyUsage = 2048;

        /// <summary>
        /// Numeric key-algorithm and signature-algorithm identifiers passed to
        /// TElCertificateRequest.Generate.
        /// </summary>
        private const int AlgorithmRsa = 0;
        private const int AlgorithmEcc = 21;
        private const int SignatureSha256Rsa = 8;
        private const int SignatureSha256Ecdsa = 18;

        /// <summary>
        /// Identifiers that TelXToX509 passes to SaveToBufferPFX for key and certificate
        /// encryption.
        /// </summary>
        private const int PfxKeyEncryptionAlgorithm = 29187;
        private const int PfxCertEncryptionAlgorithm = 29189;

        private static readonly string TAG = nameof(CertHelper);
    }
}
