/*
 * Comparers that order names and certificates for sorting: timestamped entry names newest first,
 * stored certificates by e-mail, query files by numeric prefix, and X.509 certificates by latest
 * expiry.
 */
using System;
using System.Collections.Generic;
using SBX509;
using ObteVo.Data.Table;
using Xamarin.Forms;
using SBX509Ext;
using ObteVo.Service;
using SMCert = ObteVo.Data.Table.TCertificate;
using ObteVo.Utils;
using ObteVo.Helpers;
using System.Security.Cryptography.X509Certificates;
using ObteVo.Data.Manager;
using ObteVo.IrpRef.Util;

namespace ObteVo.Utils
{
    public class Pkcs12NameComparer : IComparer<string>
    {
        //We want last element at the top
        public int Compare(string x, string y)
        {
            // Parses the part after the first '|' with the same pattern UTCStr writes; comparing
            // d2 to d1 puts the newest first.
            var d1 = DateTime.ParseExact(x.Split('|')?[1], "yyyy-MM-ddTHH:mm:ss.fff", null);
            var d2 = DateTime.ParseExact(y.Split('|')?[1], "yyyy-MM-ddTHH:mm:ss.fff", null);
            return d2.CompareTo(d1);
        }
    }

    public class DbCertSorter : IComparer<SMCert>
    {
        public int Compare(SMCert c1, SMCert c2)
        {
            // E-mails sort descending, and equal e-mails put the certificate with more remaining
            // days first.
            if (c1.email.Equals(c2.email))
            {
                return c2.remainingDays.CompareTo(c1.remainingDays);
            }
            return c2.email.CompareTo(c1.email);
        }
    }

    public class DbQueryFileSorter : IComparer<string>
    {
        public int Compare(string x, string y)
        {
            // A prefix that is not an integer sorts like 0, and "10.sql" sorts after "2.sql"
            // because prefixes compare as numbers.
            int.TryParse(x.Split(".")[0], out int d1);
            int.TryParse(y.Split(".")[0], out int d2);
            return d1.CompareTo(d2);
        }
    }

    public class X509CertSorter : IComparer<X509Certificate2>
    {
        public int Compare(X509Certificate2 c1, X509Certificate2 c2)
        {
            // Comparing c2 to c1 puts the certificate that expires last first.
            return c2.NotAfter.CompareTo(c1.NotAfter);
        }
    }
}
