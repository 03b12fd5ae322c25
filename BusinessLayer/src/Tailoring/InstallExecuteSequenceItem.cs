/*
 * Holds an action name, its condition text and an integer sequence.
 */
namespace BusinessLayer.Tailoring
{
    internal class InstallExecuteSequenceItem
    {
        public string Action { get; set; }

        public string Condition { get; set; }

        public int Sequence { get; set; }
    }
}
