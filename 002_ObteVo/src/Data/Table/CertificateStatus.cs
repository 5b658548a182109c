namespace ObteVo.Data.Table
{
    /// <summary>
    /// Stored values of TCertificate.status, which is an int column; VALID matches CertStatus.VALID.
    /// </summary>
    public static class CertificateStatus
    {
        public const int VALID = 0;
    }
}
