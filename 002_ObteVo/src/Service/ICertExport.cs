using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;

namespace ObteVo.Service
{
    /// <summary>
    /// Service interface for exporting certificate
    /// </summary>
    public interface ICertExport
    {
        /// <summary>
        /// Method to export PKCS12 archive with onboard Default application. 
        /// E.g. for Android and iOS, we save the contents in local file system and open exported contents with default certificate installer.
        /// </summary>
        /// <param name="pfxArchive"></param>
        /// <param name="emailId"></param>
        void ExportCertificateArchive(List<X509Certificate2> pfxArchive, String emailId);

        /// <summary>
        /// Method to delete exported content from local file system.
        /// </summary>
        void DeleteDir();
    }
}
