namespace BrireVo.Core.Models
{
    public class Announcement
    {
        public int Id { get; set; }
        public string? Title { get; set; }
        public string? Message { get; set; }
        public int Priority { get; set; }
    }
}
