namespace BrireVo.Security.CertificatePinning
{
    /// <summary>
    /// The SHA-256 pins of the server certificates for each environment.
    /// </summary>
    public static class CertificatePinningConfig
    {
        private static readonly string[] ProductionPins = Array.Empty<string>();
        private static readonly string[] DevelopmentPins = Array.Empty<string>();

        public static IReadOnlyList<string> GetCertificatesForEnvironment(bool isProduction)
        {
            return isProduction ? ProductionPins : DevelopmentPins;
        }
    }

    public class CertificateValidator
    {
        private readonly IReadOnlyList<string> _pinnedCertificates;
        private readonly bool _strictMode;

        public CertificateValidator(IReadOnlyList<string> pinnedCertificates, bool strictMode)
        {
            _pinnedCertificates = pinnedCertificates;
            _strictMode = strictMode;
        }
    }
}
