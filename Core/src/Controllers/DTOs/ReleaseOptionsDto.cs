namespace Core.Controllers.DTOs;

/// <summary>
/// Options of a job release; the default ones are sent as an empty object.
/// </summary>
public class ReleaseOptionsDto
{
}
