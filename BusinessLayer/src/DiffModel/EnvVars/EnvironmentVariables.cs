using System.Collections.Generic;
using System.Linq;
using System.Xml.Serialization;
using BusinessLayer.Utils.Interfaces;

namespace BusinessLayer.DiffModel.EnvVars
{
    /// <summary>
    /// Captured environment variables, split into the machine and the user environment.
    /// </summary>
    [XmlRoot("env_vars")]
    public class EnvironmentVariables : IPostDeserialize
    {
        public EnvironmentVariables()
        {
            Machine = new List<EnvironmentVariable>();
            User = new List<EnvironmentVariable>();
        }

        [XmlArray("machine")]
        [XmlArrayItem("var")]
        public List<EnvironmentVariable> Machine { get; set; }

        [XmlArray("user")]
        [XmlArrayItem("var")]
        public List<EnvironmentVariable> User { get; set; }

        /// <summary>
        /// Links every variable back to this object and marks the machine ones.
        /// </summary>
        public void PostDeserialized()
        {
            foreach (var variable in Machine)
            {
                variable.ParentCollections = this;
                variable.IsMachine = true;
            }
            foreach (var variable in User)
            {
                variable.ParentCollections = this;
            }
        }
    }

    /// <summary>
    /// One variable. Its values are kept in "case" children keyed by snapshot: 1 the first (or
    /// only) value, 2 the new value of a changed variable, 4 the appended part.
    /// </summary>
    public class EnvironmentVariable : BasicItem
    {
        public EnvironmentVariable()
        {
            Cases = new List<EnvironmentVariableCase>();
        }

        [XmlElement("case")]
        public List<EnvironmentVariableCase> Cases { get; set; }

        [XmlIgnore]
        public bool IsMachine { get; set; }

        [XmlIgnore]
        public EnvironmentVariables ParentCollections { get; set; }

        private bool HasOldValue
        {
            get { return State == State.Changed || State == State.Appended; }
        }

        [XmlIgnore]
        public string Value
        {
            get { return GetCase(HasOldValue ? "2" : "1"); }
            set { SetCase(HasOldValue ? "2" : "1", value); }
        }

        [XmlIgnore]
        public string OldValue
        {
            get { return HasOldValue ? GetCase("1") : null; }
            set { if (HasOldValue) SetCase("1", value); }
        }

        [XmlIgnore]
        public string AppendedValue
        {
            get { return GetCase("4"); }
            set { SetCase("4", value); }
        }

        /// <summary>
        /// Takes the variable out of the diff it was added to.
        /// </summary>
        public void RemoveFromModel()
        {
            if (ParentCollections != null)
            {
                ParentCollections.Machine.Remove(this);
                ParentCollections.User.Remove(this);
            }
            DiffFile.IsChanged = true;
        }

        private string GetCase(string caseState)
        {
            var found = Cases.FirstOrDefault(c => c.State == caseState);
            return found == null ? null : found.Value;
        }

        private void SetCase(string caseState, string value)
        {
            Cases.RemoveAll(c => c.State == caseState);
            if (value != null)
            {
                Cases.Add(new EnvironmentVariableCase { State = caseState, Value = value });
            }
            DiffFile.IsChanged = true;
        }
    }

    public class EnvironmentVariableCase
    {
        [XmlAttribute("si")]
        public string State { get; set; }

        [XmlText]
        public string Value { get; set; }
    }
}
