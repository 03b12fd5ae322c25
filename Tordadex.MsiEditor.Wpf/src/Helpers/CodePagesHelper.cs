/*
 * Lazily builds a list of code pages by copying them from TableBase.SchemaStorage on the first
 * read, then hands that same cached list instance to every later caller.
 */
using System.Collections.Generic;

using Tordadex.MsiEditor.MsiDataModel.Schema;

namespace Tordadex.MsiEditor.Wpf.Helpers
{
    public static class CodePagesHelper
    {
        private static List<CodePage> codePages;

        /// <summary>
        /// Список кодовых страниц.
        /// </summary>
        public static List<CodePage> CodePages
        {
            get
            {
                if (codePages != null)
                {
                    return codePages;
                }

                // An empty list is cached if SchemaStorage or its CodePages is null on the first
                // read, and later reads never retry. AddRange copies the elements, so the list is
                // a snapshot.
                codePages = new List<CodePage>();
                if (TableBase.SchemaStorage != null)
                {
                    if (TableBase.SchemaStorage.CodePages != null)
                    {
                        codePages.AddRange(TableBase.SchemaStorage.CodePages);
                    }
                }
                return codePages;
            }
        }
    }
}
