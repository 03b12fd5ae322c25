using System;
using System.Collections.Generic;

namespace VALVINEX.Common.Utils.IntegrityCheckSupport
{
    /// <summary>
    /// The editor's code sections. They are not part of this source, so none is stored: every id
    /// is refused and the guarded operation stops.
    /// </summary>
    internal class EditorCodeSectionsStorage : ICodeSectionsStorage
    {
        public void GetEncryptedCodeSection(int codeSectionIndex, out int keyIndex, out string base64EncryptedCodeSection, out string base64EncryptedSymetricKey)
        {
            throw new ArgumentOutOfRangeException(nameof(codeSectionIndex), codeSectionIndex, "No code section is stored under this id.");
        }

        /// <summary>
        /// No section is stored, so none references an assembly.
        /// </summary>
        public List<string> GetReferencedAssemblies()
        {
            return new List<string>();
        }
    }
}
