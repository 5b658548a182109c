/*
 * Stores an X509Certificate2 under a string tag and retrieves it by that tag.
 */
using System.Security.Cryptography.X509Certificates;

namespace ObteVo.Service
{
    public interface IKeyStoreHelper
    {
        void Add(X509Certificate2 cert, string tag);

        X509Certificate2 Get(string tag);
    }
}
