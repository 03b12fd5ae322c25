using System;

namespace BusinessLayer.Common.Constants
{
    /// <summary>
    /// Tags of the performance lines in the log: a start line and a completed line with the
    /// elapsed time, so that both can be matched by the tag.
    /// </summary>
    public static class PerfomanceTag
    {
        public static string GetStartTag(string tag, string details = null)
        {
            return string.IsNullOrEmpty(details) ? tag + " started" : tag + " started. " + details;
        }

        public static string GetCompletedTag(string tag, TimeSpan elapsed, string details = null)
        {
            string text = tag + " completed in " + elapsed;
            return string.IsNullOrEmpty(details) ? text : text + ". " + details;
        }
    }
}
