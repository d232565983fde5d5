namespace BrireVo.Client.Services
{
    public class GameDirectory
    {
        public string? GameName { get; set; }
        public string? DirectoryPath { get; set; }
        public DateTime AddedAt { get; set; }
        public DateTime? UpdatedAt { get; set; }
    }
}
