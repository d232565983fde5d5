using System;
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using Microsoft.Extensions.Configuration;
using Serilog;

namespace BrireVo.Client.Services
{
    /// <summary>
    /// Service to discover backend server accessible from VM
    /// </summary>
    public class BackendDiscoveryService
    {
        private readonly IConfiguration _configuration;
        private readonly Serilog.ILogger _log = Log.ForContext<BackendDiscoveryService>();

        public BackendDiscoveryService(IConfiguration configuration)
        {
            _configuration = configuration;
        }

        /// <summary>
        /// Discover backend server URL
        /// Tries: configured URL -> Gateway IP -> Common VM IPs
        /// </summary>
        public async Task<string> GetBackendUrlAsync()
        {
            // First, try configured URL
            // If configured URL exists, use it directly without validation (validation will happen on first connection attempt)
            // This avoids blocking app startup with long timeouts
            string? configuredUrl = _configuration["API:BaseUrl"];
            // An empty or missing API:BaseUrl counts as not configured. A set value is returned
            // without any health check.
            if (!string.IsNullOrEmpty(configuredUrl))
            {
                _log.Information("Using configured backend URL: {Url} (skipping health check)", configuredUrl);
                return configuredUrl;
            }

            // Try to discover backend automatically
            string[] candidateIPs = await GetCandidateIPsAsync();
            // Every candidate is tried on port 3000 before any is tried on 3001, and the first URL
            // whose health check succeeds wins. With eight candidates that all time out, discovery
            // can take about 8 × 2 ports × 2 s = 32 s.
            var ports = new[] { 3000, 3001 };

            foreach (var port in ports)
            {
                foreach (var ip in candidateIPs)
                {
                    string url = $"http://{ip}:{port}";
                    _log.Debug("Testing candidate URL: {Url}", url);

                    if (await TestUrlAsync(url))
                    {
                        _log.Information("✓ Found backend at: {Url}", url);
                        return url;
                    }
                }
            }

            // This is reached only when no candidate answered, so the returned URL has not been
            // checked.
            _log.Warning("⚠ Could not discover backend, falling back to configured URL or default");
            return string.IsNullOrEmpty(configuredUrl) ? "http://localhost:3000" : configuredUrl;
        }

        /// <summary>
        /// Get candidate IP addresses to test
        /// </summary>
        private async Task<string[]> GetCandidateIPsAsync()
        {
            var candidates = new System.Collections.Generic.List<string>();

            // If a step fails part way, the candidates already added are kept and discovery still
            // runs on that partial list.
            try
            {
                // 1. Try to get default gateway (Linux host)
                string? gateway = await GetDefaultGatewayAsync();
                if (gateway != null)
                {
                    candidates.Add(gateway);
                    _log.Debug("Gateway IP: {Gateway}", gateway);
                }

                // 2. Common VM network IPs
                candidates.Add("10.211.55.2");  // Parallels gateway
                candidates.Add("10.37.129.2");  // Parallels alternate
                candidates.Add("127.0.0.1");    // Localhost (if port forwarding)
                candidates.Add("localhost");

                // 3. Try to find Windows VM's own IP and calculate likely Linux IP
                string? windowsIP = await GetWindowsVMIPAsync();
                // This is skipped when no IPv4 address is found, so the subnet guesses never join
                // the list.
                if (windowsIP != null && windowsIP.Contains("."))
                {
                    // Extract subnet (e.g., "10.211.55.3" -> "10.211.55")
                    string subnet = string.Join(".", windowsIP.Split('.').Take(3));

                    // Try common gateway IPs in same subnet
                    candidates.Add($"{subnet}.1");    // Common gateway
                    candidates.Add($"{subnet}.2");    // Parallels gateway style
                    candidates.Add($"{subnet}.254");  // Alternative gateway

                    _log.Debug("VM IP: {LocalIP}, Subnet: {Subnet}.x", windowsIP, subnet);
                }
            }
            catch (Exception ex)
            {
                _log.Warning(ex, "Error getting candidate IPs");
            }

            // Distinct keeps the first occurrence, so a gateway that equals a later guess stays in
            // its earlier, higher-priority place.
            return candidates.Distinct().ToArray();
        }

        /// <summary>
        /// Test if URL answers successfully on its health endpoint
        /// </summary>
        private async Task<bool> TestUrlAsync(string url)
        {
            try
            {
                using var client = new System.Net.Http.HttpClient();
                // Each probe is capped at 2 seconds. A timeout surfaces as an exception and counts
                // as a failed probe.
                client.Timeout = TimeSpan.FromSeconds(2);

                // Remove /api suffix if exists
                string healthUrl = url.TrimEnd('/');
                if (healthUrl.EndsWith("/api", StringComparison.OrdinalIgnoreCase))
                {
                    healthUrl = healthUrl.Substring(0, healthUrl.Length - 4);
                }
                healthUrl += "/health";

                var response = await client.GetAsync(healthUrl);
                // Only a 2xx status counts, so a server that answers with any other code is
                // skipped.
                return response.IsSuccessStatusCode;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Get default gateway (Linux host IP from Windows perspective)
        /// </summary>
        private Task<string?> GetDefaultGatewayAsync()
        {
            // Interface enumeration is synchronous, so it runs on the thread pool. Any error
            // yields null, the same result as having no gateway.
            return Task.Run(() =>
            {
                try
                {
                    // This takes the first IPv4 gateway across all interfaces that are up and not
                    // loopback, in the order the system lists them.
                    var gateway = NetworkInterface.GetAllNetworkInterfaces()
                        .Where(n => n.OperationalStatus == OperationalStatus.Up)
                        .Where(n => n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                        .SelectMany(n => n.GetIPProperties().GatewayAddresses)
                        .Select(g => g.Address)
                        .Where(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        .FirstOrDefault();

                    return gateway?.ToString();
                }
                catch
                {
                    return null;
                }
            });
        }

        /// <summary>
        /// Get Windows VM's own IP address
        /// </summary>
        private Task<string?> GetWindowsVMIPAsync()
        {
            return Task.Run(() =>
            {
                try
                {
                    // Host-name resolution can block. On error, or with no non-loopback IPv4
                    // address, the result is null.
                    var hostName = Dns.GetHostName();
                    var hostEntry = Dns.GetHostEntry(hostName);

                    var ip = hostEntry.AddressList
                        .Where(ip => ip.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        .Where(ip => !IPAddress.IsLoopback(ip))
                        .FirstOrDefault();

                    return ip?.ToString();
                }
                catch
                {
                    return null;
                }
            });
        }
    }
}
