using System;

namespace VALVINEX.Common.Utils.IntegrityCheckSupport
{
    internal partial class GeneratorCodeSectionsStorage
    {
        /// <summary>
        /// The generator's encrypted code sections are not part of this source, so no section is
        /// stored: every id is refused and the guarded operation stops.
        /// </summary>
        public void GetEncryptedCodeSection(int codeSectionIndex, out int keyIndex, out string base64EncryptedCodeSection, out string base64EncryptedSymetricKey)
        {
            throw new ArgumentOutOfRangeException(nameof(codeSectionIndex), codeSectionIndex, "No code section is stored under this id.");
        }
    }
}
