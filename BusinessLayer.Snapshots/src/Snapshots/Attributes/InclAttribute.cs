/*
 * Shorthand for a new XML attribute incl="1".
 */
using System.Xml.Linq;

namespace BusinessLayer.Snapshots.Snapshots.Attributes
{
  internal class InclAttribute : XAttribute
  {
    public InclAttribute() : base("incl", "1")
    {
    }
  }
}
