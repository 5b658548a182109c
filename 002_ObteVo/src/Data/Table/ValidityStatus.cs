/*
 * Certificate validity states, with READYTORENEW between VALID and EXPIRED.
 */
namespace ObteVo.Data.Table
{
    public enum ValidityStatus
    {
        VALID,
        READYTORENEW,
        EXPIRED,
        REVOKED
    }
}
