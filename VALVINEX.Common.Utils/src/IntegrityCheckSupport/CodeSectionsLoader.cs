namespace VALVINEX.Common.Utils.IntegrityCheckSupport
{
    internal static class CodeSectionsLoader
    {
        /// <summary>
        /// Asks the storage for the section; a storage without it throws. Sections are stored
        /// encrypted and this source holds no way to decode one, so no section is ever returned and
        /// the launcher stops the operation.
        /// </summary>
        public static CodeSection GetCodeSectionToExecute(int codeSectionIndex, ICodeSectionsStorage codeSectionsStorage)
        {
            int keyIndex;
            string encryptedCodeSection;
            string encryptedSymetricKey;
            codeSectionsStorage.GetEncryptedCodeSection(codeSectionIndex, out keyIndex, out encryptedCodeSection, out encryptedSymetricKey);
            return null;
        }
    }
}
