using System;

namespace BusinessLayer.MsiParser
{
    /// <summary>
    /// Splits an installer directory name of the form "target:source" into its two parts; without a
    /// colon both parts are the same name.
    /// </summary>
    public class MsiDirectoryName
    {
        public MsiDirectoryName(string fullMsiName)
        {
            this.FullMsiName = fullMsiName;
            if (this.FullMsiName.Contains(":"))
            {
                // Only the first two pieces are used, so "a:b:c" gives target "a" and source "b".
                this.Target = this.FullMsiName.Split(':')[0];
                this.Source = this.FullMsiName.Split(':')[1];
            }
            else
            {
                this.Target = this.FullMsiName;
                this.Source = this.FullMsiName;
            }
        }

        public MsiName Target { get; private set; }
        public MsiName Source { get; private set; }
        public string FullMsiName { get; private set; }

        public static implicit operator MsiDirectoryName(String msiFullName)
        {
            return new MsiDirectoryName(msiFullName);
        }

        /// <summary>
        /// Converting to a string yields the target long name, the same text ToString returns.
        /// </summary>
        public static implicit operator String(MsiDirectoryName msiDirectory)
        {
            return msiDirectory.Target;
        }

        public override string ToString()
        {
            return this.Target.Long;
        }
    }
}
