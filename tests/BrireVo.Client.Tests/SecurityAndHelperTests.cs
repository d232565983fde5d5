/*
 * Checks helpers that read the host: Java detection through whatever java is on PATH, the hardware
 * id, and the SHA-256 of the running executable. The Java tests need Java 8 or newer installed,
 * and the last test needs no debugger attached. The PATH test changes a process-wide variable, so
 * it restores it in finally.
 */
using System.Security.Cryptography;
using BrireVo.Core.Helpers;
using BrireVo.Security.AntiDebug;
using BrireVo.Security.HardwareId;
using Xunit;

namespace BrireVo.Client.Tests;

public class SecurityAndHelperTests
{
    [Fact]
    public void JavaRequirementFollowsTheInstalledMajorVersion()
    {
        JavaInfo java = JavaVersionChecker.GetJavaInfo();

        Assert.True(java.IsInstalled);
        Assert.True(java.MajorVersion >= 8);
        Assert.True(JavaVersionChecker.MeetsRequirement(java.MajorVersion.ToString()));
        // The old "1.8" form is met by any installed major version of 8 or more.
        Assert.True(JavaVersionChecker.MeetsRequirement("1.8"));
        // One major version above the installed one must not be met.
        Assert.False(JavaVersionChecker.MeetsRequirement((java.MajorVersion + 1).ToString()));
    }

    [Fact]
    public void NoJavaMeansNotInstalled()
    {
        string? path = Environment.GetEnvironmentVariable("PATH");
        try
        {
            // PATH points at an empty folder, so no java can be found; it is restored below
            // because other tests need it.
            Environment.SetEnvironmentVariable("PATH", TestEnvironment.NewFolder());

            Assert.False(JavaVersionChecker.GetJavaInfo().IsInstalled);
            Assert.False(JavaVersionChecker.MeetsRequirement("8"));
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void HardwareIdIsStableSha256Hex()
    {
        string id = HardwareIdCollector.GetHardwareId();

        // 64 lowercase hex characters, the length of a 32-byte SHA-256 digest.
        Assert.Matches("^[0-9a-f]{64}$", id);
        Assert.Equal(id, HardwareIdCollector.GetHardwareId());
    }

    [Fact]
    public void ProcessHashIsTheExecutablesSha256()
    {
        byte[] executable = File.ReadAllBytes(Environment.ProcessPath!);

        // Environment.ProcessPath is the running test host's executable; the helper must return
        // the same digest in lowercase hex.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(executable)).ToLowerInvariant(), AntiDebugger.GetCurrentProcessHash());
        Assert.False(AntiDebugger.IsDebuggerPresentStatic());
    }
}
