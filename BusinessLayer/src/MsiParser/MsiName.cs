/*
 * Splits an installer name of the form "short|long" at its first bar, and without a bar both forms
 * are the whole text. Strings convert into it implicitly, and it converts back to and prints as
 * the long form.
 */
using System;

namespace BusinessLayer.MsiParser
{
    public class MsiName
    {
        private MsiName(String msiName)
        {
            this.CompositeName = msiName;
            if (msiName.Contains("|"))
            {
                // Splitting into at most two pieces keeps later bars in the long part, so "a|b|c"
                // gives short "a" and long "b|c".
                Long = CompositeName.Split(new Char[] { '|' }, 2)[1];
                Short = CompositeName.Split(new Char[] { '|' }, 2)[0];
            }
            else
            {
                Long = CompositeName;
                Short = CompositeName;
            }
        }

        public string CompositeName { get; private set; }

        public string Short { get; private set; }

        public string Long { get; private set; }

        public static implicit operator MsiName(String msiName)
        {
            return new MsiName(msiName);
        }

        public static implicit operator String(MsiName msiName)
        {
            return msiName.ToString();
        }

        public override string ToString()
        {
            return this.Long;
        }
    }
}
