/*
 * Holds one captured property name and value, with a content comparison and a readable text form.
 */
namespace BusinessLayer.Tailoring
{
    public class CapturedPropertyItem
    {
        public string Property { get; set; }

        public string Value { get; set; }
        
        public bool EqualsByContent(CapturedPropertyItem itemToCheck)
        {
            if (itemToCheck == null)
            {
                return false;
            }

            // Both fields are compared ordinally and case-sensitively; a null argument has already
            // returned false.
            return this.Property.Equals(itemToCheck.Property) && this.Value.Equals(itemToCheck.Value);
        }

        public override string ToString()
        {
            return string.Format("Property:'{0}', Value:'{1}'", this.Property, this.Value);
        }
    }
}
