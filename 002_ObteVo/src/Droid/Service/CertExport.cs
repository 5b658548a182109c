using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using Android.Security;
using ObteVo.Service;
using ObteVo.Utils;

namespace ObteVo.Droid.Service
{
    public class CertExport : ICertExport
    {
        private static string ExportDir => Path.Combine(MainActivity.Instance.FilesDir.AbsolutePath, Config.PKCS12_LOCAL_FOLDER);

        /// <summary>
        /// Writes the certificates with their keys as one PKCS#12 (empty password) and hands it to
        /// the system certificate installer; the answer comes back to MainActivity.OnActivityResult.
        /// </summary>
        public void ExportCertificateArchive(List<X509Certificate2> pfxArchive, String emailId)
        {
            Directory.CreateDirectory(ExportDir);
            var path = Path.Combine(ExportDir, emailId + ".p12");
            File.WriteAllBytes(path, new X509Certificate2Collection(pfxArchive.ToArray()).Export(X509ContentType.Pkcs12, ""));

            var intent = KeyChain.CreateInstallIntent();
            intent.PutExtra(KeyChain.ExtraPkcs12, File.ReadAllBytes(path));
            intent.PutExtra(KeyChain.ExtraName, emailId);
            MainActivity.Instance.StartActivityForResult(intent, Config.ANDROID_INSTALL_KEYCHAIN_CODE);
        }

        public void DeleteDir()
        {
            if (Directory.Exists(ExportDir))
            {
                Directory.Delete(ExportDir, true);
            }
        }
    }
}
