/*
 * Holds a sequence action's name, condition and the actions placed before and after it, along with
 * a reference order of actions that each subclass supplies. GetListFromTemplate can load such an
 * order from the system MSI template. GetActionsBefore and GetActionsAfter split that order around
 * this action's own Name.
 */
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using BusinessLayer.Common.Utils;
using MSILayer.ColumnDataTypes;

namespace BusinessLayer.Tables.Misc
{
    public abstract class ActionBase
    {
        public string Name { get; set; }
        public string Condition { get; set; }
        public Identifier[] ActionsBefore { get; set; }
        public Identifier[] ActionsAfter { get; set; }
        public abstract List<Identifier> ListOfActionsSuggestedbyMicrosoft { get; }

        /// <summary>
        /// Reads the Actions/&lt;listName&gt;/&lt;elementName&gt; elements of
        /// SystemData.MsiTemplate in document order and keeps their name attributes. A missing
        /// Actions or list element gives an empty list, and elements without a name are skipped. An
        /// uninitialized template throws.
        /// </summary>
        public static List<Identifier> GetListFromTemplate(string listName, string elementName)
        {
            var list = new List<Identifier>();
            var msiTemplate = SystemData.MsiTemplate;
            if (msiTemplate == null)
                throw new System.ApplicationException("SystemData.MsiTemplate is not initialized");

            var actions = msiTemplate.Element("Actions");
            if (actions != null)
            {
                var listElement = actions.Element(listName);
                if (listElement != null)
                    list.AddRange(listElement.Elements(elementName)
                                      .Select(action => action.Attribute("name"))
                                      .Where(x => x != null)
                                      .Select(y => new Identifier(y.Value, false)));
            }

            return list;
        }

        public override string ToString()
        {
            return Name;
        }

        public Identifier[] GetActionsBefore(string name)
        {
            // Splits at the last entry whose text equals Name. For A,B,C,D with Name B the index
            // is 1, so GetRange(0, 1) gives A.
            return ListOfActionsSuggestedbyMicrosoft.GetRange(0, ListOfActionsSuggestedbyMicrosoft.FindLastIndex(identifier => identifier.ToString().Equals(Name))).ToArray();
        }

        public Identifier[] GetActionsAfter(string name)
        {
            // For A,B,C,D with Name B, startIndex is 1 and count is 3, so GetRange(2, 2) gives
            // C,D. When Name is absent, startIndex is -1 and the whole list is returned.
            var startIndex = ListOfActionsSuggestedbyMicrosoft.FindLastIndex(identifier => identifier.ToString().Equals(Name));
            var count = ListOfActionsSuggestedbyMicrosoft.Count - 1;

            return ListOfActionsSuggestedbyMicrosoft.GetRange(startIndex + 1, count - startIndex).ToArray();
        }
    }
}
