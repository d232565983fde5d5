using Serilog;

namespace BrireVo.Client.Services
{
    /// <summary>
    /// The mod catalogue of the backend: lists, details, extras and Java installers.
    /// </summary>
    public class ModService
    {
        private readonly ApiClient _apiClient;

        public ModService(ApiClient apiClient)
        {
            _apiClient = apiClient;
        }

        /// <summary>
        /// Throws with the server's error text when the reply failed; the windows show it from
        /// their catch.
        /// </summary>
        public async Task<ModListResponse?> GetModsAsync(ModSearchParams searchParams)
        {
            var endpoint = $"/api/mods?page={searchParams.Page}&limit={searchParams.Limit}";
            if (!string.IsNullOrEmpty(searchParams.GameName))
            {
                endpoint += "&gameName=" + Uri.EscapeDataString(searchParams.GameName);
            }

            var response = await _apiClient.GetAsync<ModListResponse>(endpoint);
            if (!response.Success)
            {
                Log.Warning("Failed to load mods: {Error}", response.Error);
                throw new Exception(response.Error ?? "Modlar yüklenemedi");
            }

            return response.Data;
        }

        public async Task<ModDetails?> GetModByIdAsync(int modId)
        {
            var response = await _apiClient.GetAsync<ModDetails>($"/api/mods/{modId}");
            if (!response.Success)
            {
                Log.Warning("Failed to load mod {ModId}: {Error}", modId, response.Error);
                return null;
            }

            return response.Data;
        }

        public async Task<byte[]> DownloadJavaInstallerAsync(int modId)
        {
            return await _apiClient.DownloadBytesAsync($"/api/mods/{modId}/java-installer");
        }

        public async Task<bool> DownloadExtrasWithProgressAsync(int modId, string savePath, Action<double, long, long> progressCallback)
        {
            try
            {
                var data = await _apiClient.DownloadBytesWithProgressAsync($"/api/mods/{modId}/extras", progressCallback);
                await File.WriteAllBytesAsync(savePath, data);
                Log.Information("Extras of mod {ModId} saved to {Path} ({Size} bytes)", modId, savePath, data.Length);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error(ex, "Failed to download extras of mod {ModId}", modId);
                return false;
            }
        }
    }

    public class ModSearchParams
    {
        public int Page { get; set; } = 1;
        public int Limit { get; set; } = 8;

        /// <summary>
        /// null lists every game; "other" every game but Grand Theft Auto V and Minecraft.
        /// </summary>
        public string? GameName { get; set; }
    }

    public class ModListResponse
    {
        public ModInfo[]? Mods { get; set; }
        public PaginationInfo? Pagination { get; set; }
    }

    public class PaginationInfo
    {
        public int Page { get; set; }
        public int Limit { get; set; }
        public int Total { get; set; }
        public int TotalPages { get; set; }
    }

    public class ModInfo
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public string? GameName { get; set; }
        public string? ModType { get; set; }
        public string? ImageUrl { get; set; }
        public string? InstallationVideoUrl { get; set; }
        public bool HasExtras { get; set; }
        public long? ExtrasFileSize { get; set; }
        public bool RequiresJava { get; set; }
    }

    public class ModDetails : ModInfo
    {
        public string? Description { get; set; }
        public string? JavaVersion { get; set; }
        public string? ExtrasFileName { get; set; }
        public long FileSizeBytes { get; set; }
        public string? LaunchCommand { get; set; }

        public double FileSizeMB => FileSizeBytes / 1024.0 / 1024.0;
    }
}
