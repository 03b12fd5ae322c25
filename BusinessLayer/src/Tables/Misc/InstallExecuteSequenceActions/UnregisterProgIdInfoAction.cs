/*
 * Single shared descriptor of the UnregisterProgIdInfo install action; its private constructor
 * sets the name and looks up the actions ordered before and after it in sequence.
 */
namespace BusinessLayer.Tables.Misc.InstallExecuteSequenceActions
{
    public class UnregisterProgIdInfoAction : InstallExecuteSequenceActionBase
    {
        private static readonly UnregisterProgIdInfoAction instance = new UnregisterProgIdInfoAction();

        private UnregisterProgIdInfoAction()
        {
            Name = "UnregisterProgIdInfo";
            ActionsBefore = GetActionsBefore(Name);
            ActionsAfter = GetActionsAfter(Name);
        }

        public static UnregisterProgIdInfoAction Instance => instance;
    }
}
