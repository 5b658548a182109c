/*
 * Extension helpers used across the app: null-or-empty checks, Unix millisecond time conversion,
 * lookups in the running application's resources, SQLite reader and parameter helpers, and view
 * show/hide toggles. Certificate helpers read the e-mail from subject or alternative names, plan
 * renewal reminder dates, rebuild a PFX from a request's private key and classify signing or
 * encryption use. The Insert overloads hand records to the managers' shared instances.
 */
using System;
using System.Net.Mail;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using Mono.Data.Sqlite;
using SBPKCS10;
using SBUtils;
using SBX509;
using SBX509Ext;
using ObteVo.Data.Manager;
using ObteVo.Data.Table;
using Xamarin.Essentials;
using Xamarin.Forms;
using static ObteVo.Helpers.CertHelper;
using SMCert = ObteVo.Data.Table.TCertificate;
using SMConfig = ObteVo.Data.Table.TConfiguration;
using SMNot = ObteVo.Data.Table.TNotification;
using Lottie.Forms;
using System.Text;
using SBCertValidation;
using ObteVo.Data.UI;
using Color = System.Drawing.Color;
using ObteVo.IrpRef.Model;
using ObteVo.Helpers;
using System.Collections;
using System.Reflection;
using System.ComponentModel;
using ObteVo.IrpRef.Util;
using ObteVo.IrpRef.Core;
using System.Net.Mime;

namespace ObteVo.Utils
{
    public static class Extensions
    {
        /// <summary>
        /// As an extension method it can be called on a null string, and it returns true.
        /// </summary>
        public static bool IsNullOrEmpty(this string value)
        {
            return string.IsNullOrEmpty(value);
        }

        public static bool IsNotNullNorEmpty(this string value)
        {
            return !string.IsNullOrEmpty(value);
        }

        public static bool IsNullOrEmpty<T>(this ICollection<T> list)
        {
            return list == null || list.Count == 0;
        }

        public static bool IsNotNullNorEmpty<T>(this ICollection<T> list)
        {
            return !list.IsNullOrEmpty();
        }

        /// <summary>
        /// This separate overload is needed because Queue&lt;T&gt; does not implement
        /// ICollection&lt;T&gt;.
        /// </summary>
        public static bool IsNullOrEmpty<T>(this Queue<T> list)
        {
            return list == null || list.Count == 0;
        }

        public static bool IsNotNullNorEmpty<T>(this Queue<T> list)
        {
            return !list.IsNullOrEmpty();
        }

        public static DateTime ToDateTime(this long timestamp)
        {
            // Milliseconds since the Unix epoch become UTC and then local time; ToUnixTimestamp is
            // the inverse.
            return DateTimeOffset.FromUnixTimeMilliseconds(timestamp).DateTime.ToLocalTime();
        }

        public static long ToUnixTimestamp(this DateTime dateTime)
        {
            // The implicit conversion treats Local and Unspecified values as local time and Utc
            // values as offset zero.
            DateTimeOffset myDateTimeOffset = dateTime;
            return myDateTimeOffset.ToUnixTimeMilliseconds();
        }

        public static string GetLatestCertificate(this List<string> certs)
        {
            // Sorts the caller's list in place, newest timestamp first, and returns element 0;
            // each name needs a '|' followed by a UTCStr-style timestamp.
            certs.Sort(new Pkcs12NameComparer());
            return certs[0];
        }

        public static Xamarin.Forms.Color ToColor(this string resourceKey)
        {
            // Looks the key up in the running application's resources; the stored value must be a
            // Color for the cast.
            Application.Current.Resources.TryGetValue(resourceKey, out var obj);
            return (Xamarin.Forms.Color)obj;
        }

        public static string ToResourceValue(this string resourceKey)
        {
            Application.Current.Resources.TryGetValue(resourceKey, out var obj);
            return (string)obj;
        }

        public static string GetStringVal(this SqliteDataReader r, int position)
        {
            // SQL NULL reads as an empty string here and as false in GetBoolVal.
            if (!r.IsDBNull(position))
            {
                return r.GetString(position);
            }
            return "";
        }

        public static bool GetBoolVal(this SqliteDataReader r, int position)
        {
            return !r.IsDBNull(position) && r.GetBoolean(position);
        }

        /// <summary>
        /// Each Insert overload hands the record to its manager's shared instance.
        /// </summary>
        public static void Insert(this SMCert cert)
        {
            CertificateManager.Instance.AddCert(cert);
        }

        public static void Insert(this SMConfig cfg)
        {
            ConfigurationManager.Instance.AddConfig(cfg);
        }

        public static void Insert(this SMNot n)
        {
            NotificationDbManager.Instance.Add(n);
        }

        public static string Base64Decode(this string base64EncodedData, Encoding encoding = null)
        {
            // Null or empty input is returned unchanged, and text that is not valid Base64 is
            // logged and gives null.
            if (String.IsNullOrEmpty(base64EncodedData))
                return base64EncodedData;

            if (encoding == null)
                encoding = Encoding.UTF8;

            try
            {
                var base64EncodedBytes = Convert.FromBase64String(base64EncodedData);
                var str = encoding.GetString(base64EncodedBytes);
                // Trailing NUL characters are trimmed from the decoded text.
                return str.TrimEnd('\0');
            }
            catch (FormatException e)
            {
                Log.E("Base64Decode-extns", e);
                return null;
            }
        }

        public static void Show(this View view)
        {
            view.IsVisible = true;
        }

        public static void Hide(this View view)
        {
            view.IsVisible = false;
        }

        /// <summary>
        /// The view is made visible before playing, and the animation is stopped before hiding.
        /// </summary>
        public static void Show(this AnimationView view)
        {
            view.IsVisible = true;
            view.PlayAnimation();
        }

        public static void Hide(this AnimationView view)
        {
            view.StopAnimation();
            view.IsVisible = false;
        }

        public static void ShowHide(this AnimationView view, bool isVisible)
        {
            if (isVisible)
                view.Show();
            else
                view.Hide();
        }

        /// <summary>
        /// On a List&lt;T&gt; the instance ForEach is chosen over this one.
        /// </summary>
        public static void ForEach<T>(this IEnumerable<T> enumerable, Action<T> action)
        {
            foreach (var item in enumerable)
            {
                action(item);
            }
        }

        public static string ReplaceLineFeedCharacters(this string certStr)
        {
            // Only "&#13" and "&#10" are matched, so a following ';' stays in the text.
            return certStr.Replace("&#13", "\r").Replace("&#10", "\n");
        }

        public static string ParseSerialNo(this byte[] serialNo)
        {
            // Gives hyphen-separated uppercase hex pairs: bytes 0x0A, 0xFF become "0A-FF".
            var serialNoStr = BitConverter.ToString(serialNo);
            return serialNoStr;
        }

        public static string GetEmail(this TElX509Certificate cert)
        {
            try
            {
                // Without a subject e-mail, the first RFC 822 name in the subject alternative
                // names is used; if there is none, the subject value is returned as is.
                if (string.IsNullOrEmpty(cert.SubjectName.EMailAddress))
                {
                    TElGeneralNames san = cert.Extensions.SubjectAlternativeName.Content;
                    int nameIndex = san.FindNameByType(TSBGeneralName.gnRFC822Name, 0);
                    if (nameIndex >= 0) return san[nameIndex].RFC822Name;
                }
                return cert.SubjectName.EMailAddress;
            }
            catch(Exception e)
            {
                // Any failure while reading the names is logged and yields an empty string.
                Log.E(e);
            }
            return "";
        }
        public static string GetDomain(this string emailId)
        {
            try
            {
                // MailAddress parses the text; input it cannot parse is logged and gives null
                // instead of a host.
                var addr = new MailAddress(emailId);
                return addr.Host;
            }
            catch (Exception ex)
            {
                Log.E("Extensions - GetDomain", ex);
                return null;
            }
        }
        public static void AddParams(this SqliteParameterCollection p, object[] vals)
        {
            // Values are added as unnamed parameters in array order; a null or empty array adds
            // none.
            if (vals.IsNotNullNorEmpty())
            {
                foreach (object val in vals)
                {
                    p.Add(new SqliteParameter
                    {
                        Value = val
                    });
                }
            }
        }
        /// <summary>
        /// Plans up to four reminder dates, counting back from the expiry day at 11:00 local time
        /// and never earlier than the window start or now. An expiry moment already past gives
        /// none. Example: with renewalPeriod 30 and now long before expiry there are 31 candidate
        /// days, so daysFactor is 31 / 4 = 7 and the dates are expiry, expiry-7, -14 and -21. With
        /// now 2 days and some hours before expiry, the window starts at now, Days is 2, and three
        /// daily dates result.
        /// </summary>
        public static DateTime[] GetRenewalDates(this SMCert cert)
        {
            DateTime time = cert.validityTime.ToDateTime();
            DateTime dateTime = new DateTime(time.Year, time.Month, time.Day, 11, 0, 0, DateTimeKind.Local);
            int renewalPeriod = cert.renewalPeriod;
            DateTime now = DateTime.Now;
            if (DateTime.Compare(dateTime, now) < 0)
            {
                return new DateTime[0];
            }
            DateTime result = dateTime.AddDays(-renewalPeriod);
            if (DateTime.Compare(result, now) < 0)
            {
                result = now;
            }
            // Counts the whole days in the window plus one, so the expiry day itself is included.
            int renewalCount = ((dateTime - result).Days + 1);
            int daysFactor = 1;
            int maxRenewalCount = 4;
            if (renewalCount > maxRenewalCount)
            {
                // Spreads at most four dates over a longer window; integer division keeps the last
                // one inside it.
                daysFactor = renewalCount / maxRenewalCount;
                renewalCount = maxRenewalCount;
            }

            DateTime[] ret = new DateTime[renewalCount];
            for (int i = 0, days = 0; i < renewalCount; i++)
            {
                ret[i] = dateTime.AddDays(-days);
                days += daysFactor;
            }
            return ret;
        }

        public static string ReplaceEmptyWithHyphen(this string value)
        {
            // Null or empty becomes "-" for display.
            if (value.IsNullOrEmpty())
            {
                return "-";
            } 
            else
                return value;
        }

        public static int IntVal(this CertStatus cs)
        {
            return (int)cs;
        }

        public static CertificateCardItem ToCardItem(this TCertificate c)
        {
            // ValidityColor is cast to System.Drawing.Color, which is what the Color alias names
            // in this file.
            return new CertificateCardItem()
            {
                Organization = c.organization,
                Name = c.name,
                Email = c.email,
                CertProvider = c.certProvider,
                ValidUpto = c.validUpto,
                ValidityInfo = c.validityInfo,
                ValidityColor = (Color)c.validityColor,
                tCert = c
            };
        }
        public static List<Capability> ToCapabilities(this List<string> caps)
        {
            List<Capability> capabilities = new List<Capability>();
            caps.ForEach(c =>
            {
                // Names that do not parse as a Capability are dropped silently.
                if (Enum.TryParse(c, out Capability cap))
                    capabilities.Add(cap);
            });
            return capabilities;
        }

        public static string UTCStr(this DateTime dt)
        {
            // Uses the same pattern Pkcs12NameComparer parses, always in UTC.
            return dt.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ss.fff");
        }

        public static X509Certificate2 ReassociateCertificate(this TElCertificateRequest _certRequest, TElX509Certificate _userCert, string passphrase = "")
        {
            byte[] privateKey;

            // The request's private key is attached to the issued certificate before both are
            // exported as PKCS #12.
            if (!_certRequest.GetPrivateKey(out privateKey))
            {
                throw new Exception("Failed to retrive private key from certificate request");
            }

            _userCert.LoadKeyFromBuffer(privateKey);

            var size = 0;

            var temp = new byte[size];

            // The first call with an empty buffer only reports the needed size in size; the second
            // writes the PFX into a buffer of that size.
            _userCert.SaveToBufferPFX(ref temp, 0, ref size, passphrase);

            temp = new byte[size];

            _userCert.SaveToBufferPFX(ref temp, 0, ref size, passphrase);

            // A null passphrase is passed as empty, and the key is imported into the machine key
            // store.
            return new X509Certificate2(temp, passphrase ?? string.Empty, X509KeyStorageFlags.MachineKeySet);
        }

        public static bool IsSameTCertificate(this TCertificate c1, TCertificate c2)
        {
            // Returns true only when both are non-null and share id and serial number.
            if (c1 != null && c2 != null)
                return c1.id == c2.id && c1.serialNo.Equals(c2.serialNo);
            return false;
        }

        /// <summary>
        /// Dual-usage certificates count as both signing and encryption certificates.
        /// </summary>
        public static bool IsSigningCert(this TCertificate cert)
        {
            return cert.CertType == SMCertificateType.kSignOnly || cert.CertType == SMCertificateType.kDualUsage;
        }

        public static bool IsEncryptionCert(this TCertificate cert)
        {
            return cert.CertType == SMCertificateType.kEncOnly || cert.CertType == SMCertificateType.kDualUsage;
        }

        public static string GetDescription<T>(this T enumValue) where T : struct, IConvertible
        {
            // Types that are not enums give an empty string.
            if (!typeof(T).IsEnum)
                return string.Empty;

            var description = enumValue.ToString();
            // A value with no matching named field, such as a flags combination, keeps its
            // ToString text; otherwise a DescriptionAttribute replaces it.
            var fieldInfo = enumValue.GetType().GetField(enumValue.ToString());

            if (fieldInfo != null)
            {
                var attrs = fieldInfo.GetCustomAttributes(typeof(DescriptionAttribute), true);
                if (attrs != null && attrs.Length > 0)
                    description = ((DescriptionAttribute)attrs[0]).Description;
            }

            return description;
        }
    }
}
