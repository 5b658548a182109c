/*
 * Certificate states; NONE is -1, so VALID keeps value 0.
 */
namespace ObteVo.Data.Table
{
    public enum CertStatus
    {
        VALID,
        EXPIRED,
        REVOKED,        
        NONE = -1
    }
}
