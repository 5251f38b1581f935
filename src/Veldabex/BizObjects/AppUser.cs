using System;

namespace Veldabex.BizObjects
{
    /// <summary>
    /// The user that acts; users it saves as new belong to its mandator.
    /// </summary>
    public class AppUser
    {
        public int UserID { get; set; }

        public Guid MandatorId { get; set; }

        public enum UserStatus
        {
            active,
            resign
        }
    }
}
