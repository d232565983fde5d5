using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Serilog;

namespace BrireVo.Security.AntiDebug
{
    /// <summary>
    /// Debugger detection for App.InitializeSecurity: a check at start, a background check that
    /// ends the process when a debugger attaches later, and the hash of the running executable.
    /// </summary>
    public static class AntiDebugger
    {
        private static CancellationTokenSource? _monitorCancellation;

        [DllImport("kernel32.dll")]
        private static extern bool IsDebuggerPresent();

        /// <summary>
        /// A managed debugger on every system, and on Windows also a native one.
        /// </summary>
        public static bool IsDebuggerPresentStatic()
        {
            return Debugger.IsAttached || (OperatingSystem.IsWindows() && IsDebuggerPresent());
        }

        /// <summary>
        /// Starts the background check once; a second call while it runs does nothing.
        /// </summary>
        public static void Initialize()
        {
            if (_monitorCancellation != null)
                return;

            _monitorCancellation = new CancellationTokenSource();
            CancellationToken token = _monitorCancellation.Token;
            Task.Run(async () =>
            {
                while (!token.IsCancellationRequested)
                {
                    if (IsDebuggerPresentStatic())
                    {
                        Log.Fatal("Debugger attached at run time. Application will exit.");
                        Log.CloseAndFlush();
                        Environment.Exit(1);
                    }

                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(2), token);
                    }
                    catch (TaskCanceledException)
                    {
                    }
                }
            });
        }

        public static void Shutdown()
        {
            _monitorCancellation?.Cancel();
            _monitorCancellation = null;
        }

        /// <summary>
        /// Lower-case SHA-256 hex of the running executable's file.
        /// </summary>
        public static string GetCurrentProcessHash()
        {
            using FileStream stream = File.OpenRead(Environment.ProcessPath!);
            return Convert.ToHexString(SHA256.HashData(stream)).ToLowerInvariant();
        }
    }
}
