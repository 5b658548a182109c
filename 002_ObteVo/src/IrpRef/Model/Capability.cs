/*
 * Capability names used by the IrpRef model, from TLS to OIDC.
 */
namespace ObteVo.IrpRef.Model
{
    public enum Capability
    {
        TLS,
        SCA,
        UPA,
        GSUITE,
        KEYESCROW,
        KEYRECOVERY,
        DUALKEYPAIR,
        AAD,
        OIDC

    }
}
