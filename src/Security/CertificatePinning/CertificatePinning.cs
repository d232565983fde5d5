using System.Net.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Serilog;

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

        /// <summary>
        /// The handler's certificate callback. The system's chain and host checks must pass; when
        /// pins are configured, the server certificate's SHA-256 must be one of them, and outside
        /// strict mode a mismatch is only logged.
        /// </summary>
        public bool ValidateCertificate(HttpRequestMessage request, X509Certificate2? certificate, X509Chain? chain, SslPolicyErrors errors)
        {
            if (errors != SslPolicyErrors.None || certificate == null)
                return false;
            if (_pinnedCertificates.Count == 0)
                return true;

            string hash = Convert.ToHexString(SHA256.HashData(certificate.RawData));
            if (_pinnedCertificates.Contains(hash, StringComparer.OrdinalIgnoreCase))
                return true;

            Log.Warning("Certificate of {Host} matches no pin (Strict Mode: {StrictMode})", request.RequestUri?.Host, _strictMode);
            return !_strictMode;
        }
    }
}
