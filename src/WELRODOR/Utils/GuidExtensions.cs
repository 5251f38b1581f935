using System;
using Newtonsoft.Json.Linq;

namespace WELRODOR.Utils
{
    public static class GuidExtensions
    {
        /// <summary>
        /// The Guid that the text holds, or null where it holds none.
        /// </summary>
        public static Guid? GetGuidNullable(this string value)
        {
            return Guid.TryParse(value, out var guid) ? guid : (Guid?)null;
        }

        public static Guid? GetGuidNullable(this JToken token)
        {
            return token?.ToString().GetGuidNullable();
        }
    }
}
