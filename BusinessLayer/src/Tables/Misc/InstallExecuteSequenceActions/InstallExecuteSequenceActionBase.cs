/*
 * Loads the list of identifiers once, when the type is first used, via GetListFromTemplate under
 * the InstallExecuteSequenceActions names, and shares it with every derived action.
 */
using System.Collections.Generic;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public abstract class InstallExecuteSequenceActionBase : ActionBase
    {
        private static readonly List<Identifier> list;

        static InstallExecuteSequenceActionBase()
        {
            list = GetListFromTemplate("InstallExecuteSequenceActions", "InstallExecuteSequenceAction");
        }

        public override List<Identifier> ListOfActionsSuggestedbyMicrosoft => list;
    }
}
