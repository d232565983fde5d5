namespace BrireVo.Security
{
    public class DownloadTokenResponse
    {
        public string? Token { get; set; }
        public string? ExpiresAt { get; set; }
    }
}
