using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace VALVINEX.Common.ThinAppBuilder.Helpers
{
    public static class UniqueNameHelper
    {
        /// <summary>
        /// The name itself when no taken name equals it (ignoring case), else the name with the
        /// lowest free number before its extension ("App.exe" gives "App1.exe").
        /// </summary>
        public static string GetUniqueIdentifier(IEnumerable<string> takenNames, string name)
        {
            var taken = new HashSet<string>(takenNames.Where(n => n != null), StringComparer.OrdinalIgnoreCase);
            if (name == null || !taken.Contains(name))
            {
                return name;
            }

            var extension = Path.GetExtension(name);
            var stem = name.Substring(0, name.Length - extension.Length);
            for (var i = 1; ; i++)
            {
                var candidate = $"{stem}{i}{extension}";
                if (!taken.Contains(candidate))
                {
                    return candidate;
                }
            }
        }
    }
}
