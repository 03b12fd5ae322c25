/*
 * Contract for a store of encrypted code sections, each fetched by index along with its key index
 * and encrypted key, plus the assembly names they need.
 */
using System.Collections.Generic;

namespace VALVINEX.Common.Utils.IntegrityCheckSupport
{
    internal interface ICodeSectionsStorage
    {
        void GetEncryptedCodeSection(int codeSectionIndex, out int keyIndex, out string base64EncryptedCodeSection, out string base64EncryptedSymetricKey);

        List<string> GetReferencedAssemblies();
    }
}
