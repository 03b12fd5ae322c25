/*
 * Single shared descriptor of the WriteIniValues install action; its private constructor sets the
 * name and looks up the actions ordered before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class WriteIniValuesAction : InstallExecuteSequenceActionBase
    {
        private static readonly WriteIniValuesAction instance = new WriteIniValuesAction();

        private WriteIniValuesAction()
        {
            Name = "WriteIniValues";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static WriteIniValuesAction Instance => instance;
    }
}
