/*
 * Lazily builds a list of available schema numbers from TableBase.SchemaStorage on the first read,
 * then returns that same cached list instance on every later read.
 */
using System.Collections.Generic;

using Tordadex.MsiEditor.MsiDataModel.Schema;

namespace Tordadex.MsiEditor.Wpf.Helpers
{
    public static class SchemaHelper
    {
        private static List<short> schemas;

        /// <summary>
        /// The schemas.
        /// </summary>
        public static List<short> Schemas
        {
            get
            {
                if (schemas != null)
                {
                    return schemas;
                }

                // If SchemaStorage or AvailableSchemas is null on the first read, an empty list is
                // cached and never rebuilt.
                schemas = new List<short>();
                if (TableBase.SchemaStorage != null)
                {
                    if (TableBase.SchemaStorage.AvailableSchemas != null)
                    {
                        schemas.AddRange(TableBase.SchemaStorage.AvailableSchemas);
                    }
                }
                return schemas;
            }
        }
    }
}
