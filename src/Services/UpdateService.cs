using Serilog;

namespace BrireVo.Client.Services
{
    /// <summary>
    /// Compares the client's own version with the latest release on the backend and downloads
    /// the installer.
    /// </summary>
    public class UpdateService
    {
        private readonly ApiClient _apiClient;

        public UpdateService(ApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        /// <summary>
        /// null when the check failed.
        /// </summary>
        public async Task<UpdateInfo?> CheckForUpdatesAsync()
        {
            var response = await _apiClient.GetAsync<LatestVersionData>("/api/updates/latest");
            if (!response.Success || response.Data?.Version == null)
            {
                Log.Warning("Update check failed: {Error}", response.Error);
                return null;
            }

            Version assemblyVersion = typeof(UpdateService).Assembly.GetName().Version!;
            var currentVersion = new Version(assemblyVersion.Major, assemblyVersion.Minor, assemblyVersion.Build);
            return new UpdateInfo
            {
                CurrentVersion = currentVersion.ToString(),
                LatestVersion = response.Data.Version,
                UpdateAvailable = Version.Parse(response.Data.Version) > currentVersion,
                IsMandatory = response.Data.IsMandatory,
                DownloadUrl = response.Data.DownloadUrl,
                ReleaseNotes = response.Data.ReleaseNotes
            };
        }

        /// <summary>
        /// Saves the installer under the temp folder and returns its path.
        /// </summary>
        public async Task<string> DownloadUpdateAsync(UpdateInfo updateInfo)
        {
            byte[] installer = await _apiClient.DownloadBytesAsync(updateInfo.DownloadUrl!);
            string directory = Path.Combine(Path.GetTempPath(), "BrireVo");
            Directory.CreateDirectory(directory);
            string installerPath = Path.Combine(directory, $"BrireVo_Setup_{updateInfo.LatestVersion}.exe");
            await File.WriteAllBytesAsync(installerPath, installer);
            Log.Information("Update {Version} saved to {Path}", updateInfo.LatestVersion, installerPath);
            return installerPath;
        }
    }

    public class LatestVersionData
    {
        public string? Version { get; set; }
        public bool IsMandatory { get; set; }
        public string? DownloadUrl { get; set; }
        public string? ReleaseNotes { get; set; }
    }

    public class UpdateInfo
    {
        public bool UpdateAvailable { get; set; }
        public string? CurrentVersion { get; set; }
        public string? LatestVersion { get; set; }
        public bool IsMandatory { get; set; }
        public string? DownloadUrl { get; set; }
        public string? ReleaseNotes { get; set; }
    }
}
