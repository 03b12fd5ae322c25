/*
 * Single shared descriptor of the UnregisterMIMEInfo install action; its private constructor sets
 * the name and looks up the actions ordered before and after it.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class UnregisterMIMEInfoAction : InstallExecuteSequenceActionBase
    {
        private static readonly UnregisterMIMEInfoAction instance = new UnregisterMIMEInfoAction();

        private UnregisterMIMEInfoAction()
        {
            Name = "UnregisterMIMEInfo";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static UnregisterMIMEInfoAction Instance => instance;
    }
}
