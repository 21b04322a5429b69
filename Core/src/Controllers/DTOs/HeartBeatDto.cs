#nullable disable

namespace Core.Controllers.DTOs;

/// <summary>
/// The status of an active terminal, sent to the server.
/// </summary>
public class HeartBeatDto
{
    public string Id { get; set; }
    public StatusDto Status { get; set; }

    public class StatusDto
    {
        public bool Idle { get; set; }
        public int? InteractiveUserId { get; set; }
        public int Jobs { get; set; }
    }
}
