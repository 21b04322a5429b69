/*
 * Holds a user's numeric id and a job's external id; either nested part may be null.
 */
#nullable disable

namespace Core.Controllers.DTOs;

public class JobStartDto
{
    public UserDto User { get; set; }
    public JobDto Job { get; set; }

    public class UserDto
    {
        public int Id { get; set; }
    }

    public class JobDto
    {
        public string ExternalId { get; set; }
    }
}
