namespace BrireVo.Core.Models
{
    public enum DownloadStatus
    {
        Downloading,
        Completed,
        Failed,
        Paused,
        Cancelled
    }

    public class DownloadProgressInfo
    {
        public int ModId { get; set; }
        public string? ModName { get; set; }
        public DownloadStatus Status { get; set; }
        public double Progress { get; set; }
        public int DownloadedChunks { get; set; }
        public int TotalChunks { get; set; }
        public long DownloadedBytes { get; set; }
        public long TotalBytes { get; set; }
        public TimeSpan ElapsedTime { get; set; }
        public double DownloadSpeedMBps { get; set; }
    }

    public class DownloadProgressEventArgs : EventArgs
    {
        public int ModId { get; set; }
        public string? ModName { get; set; }
        public double Progress { get; set; }
        public long DownloadedBytes { get; set; }
        public long TotalBytes { get; set; }
    }

    public class DownloadCompletedEventArgs : EventArgs
    {
        public int ModId { get; set; }
        public string? ModName { get; set; }
        public string? FilePath { get; set; }
        public long FileSize { get; set; }
        public TimeSpan Duration { get; set; }
    }

    public class DownloadErrorEventArgs : EventArgs
    {
        public int ModId { get; set; }
        public string? Error { get; set; }
    }
}
