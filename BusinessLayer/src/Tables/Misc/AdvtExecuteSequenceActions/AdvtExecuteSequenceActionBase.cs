/*
 * Loads the list of identifiers once, when the type is first used, via GetListFromTemplate under
 * the AdvtExecuteSequenceActions names, and shares it with every derived action.
 */
using System.Collections.Generic;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Misc.AdvtExecuteSequenceActions
{
    public abstract class AdvtExecuteSequenceActionBase : ActionBase
    {
        private static readonly List<Identifier> list;

        static AdvtExecuteSequenceActionBase()
        {
            list = GetListFromTemplate("AdvtExecuteSequenceActions", "AdvtExecuteSequenceAction");
        }

        public override List<Identifier> ListOfActionsSuggestedbyMicrosoft => list;
    }
}
