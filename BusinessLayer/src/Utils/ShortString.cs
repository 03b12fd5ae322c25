/*
 * Shortens long text, typically paths, for display by keeping a leading segment, an ellipsis and a
 * trailing segment cut at divider characters. It also builds a multi-line tooltip of the full
 * text. ShortValue, which ToString returns, and ToolTip both read the Value and MaxLength set in
 * the constructor. Text no longer than MaxLength is shown unchanged and gets no tooltip.
 */
using System;
using System.Collections.Generic;

namespace BusinessLayer.Utils
{
    public class ShortString
    {
        /// <summary>
        /// Separator characters where text may be cut for ShortValue or wrapped for ToolTip.
        /// </summary>
        private static readonly char[] dividers = {'\\', '/', ' ', ';', ',', ':'};

        /// <summary>
        /// Value is not checked for null, and ShortValue and ToolTip read its Length.
        /// </summary>
        public ShortString(string value, int maxLength = 128)
        {
            Value = value;
            MaxLength = maxLength;
        }

        public string Value { get; private set; }
        public int MaxLength { get; private set; }

        public string ShortValue
        {
            get
            {
                try
                {
                    // No need to cut
                    if (Value.Length <= MaxLength)
                    {
                        return Value;
                    }

                    // More than maxlength
                    if (MaxLength <= 3)
                    {
                        return "...";
                    }

                    // Save three characters for the ellipsis
                    if (Value.Length <= MaxLength - 3)
                    {
                        return "..." + Value.Substring(3);
                    }

                    // The search starts at index 2 and the found divider is kept in the head, so a
                    // drive prefix such as "C:\" stays whole.
                    var headLength = Value.IndexOfAny(dividers, 2) + 1;
                    var headWithEllipsis = Value.Substring(0, headLength) + "...";


                    // Chooses a cut point so that head, ellipsis and tail fit MaxLength. With that
                    // 26-char path and MaxLength 20: headLength = 3, headWithEllipsis = "C:\...",
                    // cutPoint = 26 - 20 + 6 = 12; the next divider is at 17, giving "C:\...\file.txt".
                    var cutPoint = Value.Length - MaxLength + headWithEllipsis.Length > headLength ? Value.Length - MaxLength + headWithEllipsis.Length : headLength;

                    // With no room after the head, this falls back to the last MaxLength - 3
                    // characters. For a Value of length 30 and MaxLength 10 it keeps
                    // Substring(23), seven characters, plus the ellipsis for ten in all.
                    if (cutPoint > Value.Length - 1)
                    {
                        return "..." + Value.Substring(Value.Length - MaxLength + 3);
                    }

                    // The tail starts at a divider, so it shows whole trailing segments. With no
                    // divider from cutPoint on, the plain tail fallback is used.
                    var start = Value.IndexOfAny(dividers, cutPoint);
                    if (start < 0)
                    {
                        return "..." + Value.Substring(Value.Length - MaxLength + 3);
                    }

                    return Value.Substring(0, headLength) + "..." + Value.Substring(start);
                }
                catch (ArgumentOutOfRangeException)
                {
                    // Bad substring bounds, e.g. IndexOfAny returning -1 so headLength is 0, show the
                    // full text rather than failing.
                    return Value;
                }
            }
        }

        public string ToolTip
        {
            get
            {
                if (Value.Length <= MaxLength)
                {
                    return null;
                }

                var lines = new List<string>();
                var v = Value;

                // Each pass breaks just after the last divider within the first MaxLength
                // characters, or hard-wraps at MaxLength when there is none. With MaxLength 10,
                // "C:\abc\defghij\k" splits after the divider at index 6 into "C:\abc\" and
                // "defghij\k".
                while (v.Length > MaxLength)
                {
                    var index = v.LastIndexOfAny(dividers, (MaxLength - 1), MaxLength);
                    if (index < 0)
                    {
                        index = MaxLength - 1;
                    }

                    lines.Add(v.Substring(0, index + 1));
                    v = v.Substring(index + 1);
                }
                lines.Add(v);

                return string.Join("\n", lines);
            }
        }

        /// <summary>
        /// Code that formats the object as text gets the shortened form.
        /// </summary>
        public override string ToString()
        {
            return ShortValue;
        }
    }
}
