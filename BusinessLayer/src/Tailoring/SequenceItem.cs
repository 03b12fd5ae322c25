/*
 * Holds one sequence entry, made up of an action name, its condition and its sequence number, and
 * formats all three together as a quoted string.
 */
namespace BusinessLayer.Tailoring
{
  internal class SequenceItem
  {
    public string Action { get; set; }

    public string Condition { get; set; }

    public int Sequence { get; set; }

    public override string ToString()
    {
      return string.Format("Action:'{0}' Condition:'{1}' Sequence:'{2}'", this.Action, this.Condition, this.Sequence);
    }
  }
}
