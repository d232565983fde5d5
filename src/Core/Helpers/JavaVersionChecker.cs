using System.Diagnostics;
using System.Text.RegularExpressions;
using Serilog;

namespace BrireVo.Core.Helpers
{
    public class JavaInfo
    {
        public bool IsInstalled { get; set; }
        public int MajorVersion { get; set; }
    }

    /// <summary>
    /// Reads the installed Java's version from `java -version`.
    /// </summary>
    public static class JavaVersionChecker
    {
        public static JavaInfo GetJavaInfo()
        {
            try
            {
                var startInfo = new ProcessStartInfo("java", "-version")
                {
                    UseShellExecute = false,
                    RedirectStandardError = true,
                    RedirectStandardOutput = true,
                    CreateNoWindow = true
                };

                using Process process = Process.Start(startInfo)!;
                // java prints its version to standard error.
                string output = process.StandardError.ReadToEnd() + process.StandardOutput.ReadToEnd();
                process.WaitForExit(10000);

                Match match = Regex.Match(output, "version \"([^\"]+)\"");
                if (!match.Success)
                {
                    return new JavaInfo();
                }

                return new JavaInfo { IsInstalled = true, MajorVersion = ParseMajorVersion(match.Groups[1].Value) };
            }
            catch (Exception ex)
            {
                Log.Information("Java not found: {Message}", ex.Message);
                return new JavaInfo();
            }
        }

        /// <summary>
        /// True when the installed major version is at least the required one.
        /// </summary>
        public static bool MeetsRequirement(string requiredVersion)
        {
            JavaInfo info = GetJavaInfo();
            return info.IsInstalled && info.MajorVersion >= ParseMajorVersion(requiredVersion);
        }

        /// <summary>
        /// "1.8.0_381" is Java 8; "17.0.2" and "17" are Java 17.
        /// </summary>
        private static int ParseMajorVersion(string version)
        {
            string[] parts = version.Split('.', '_', '-', '+');
            int major = int.Parse(parts[0]);
            return major == 1 && parts.Length > 1 ? int.Parse(parts[1]) : major;
        }
    }
}
