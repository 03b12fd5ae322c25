/*
 * Adapts one permission difference rule for display. Include state, rights text, inheritance,
 * propagation, account and SID all read through to the wrapped rule, and changing the include
 * state writes back into it. A back-reference to the owning PermissionItem lets a change here also
 * announce that the parent's aggregate state may have changed.
 */
using System.ComponentModel;

using BusinessLayer;
using BusinessLayer.Permissions.Interfaces;

namespace MSIGeneratorWPF.BAL
{
    public class PermissionRuleItem : INotifyPropertyChanged
    {
        private readonly IPermissionDifferenceRule baseElement;

        private readonly PermissionItem parentElement;

        public event PropertyChangedEventHandler PropertyChanged;

        public bool IsShowed { get; set; }

        public bool IsIncl
        {
            get { return this.baseElement.IsIncluded == IncExcl.Included; }
            set
            {
                this.baseElement.IsIncluded = value
                                              ? IncExcl.Included
                                              : IncExcl.Excluded;

                this.OnPropertyChanged(new PropertyChangedEventArgs("IsIncl"));
                // Raised through this rule's own event but with the parent as sender, so listeners
                // on the rule see an IsInclude change attributed to the PermissionItem.
                this.OnPropertyChanged(this.parentElement, new PropertyChangedEventArgs("IsInclude"));
            }
        }
        public bool IsEnabled => this.baseElement.State != State.Disabled;

        public string Permissions
        {
            get
            {
                // A Modified rule shows its current rights, a line break, then the old rights, as
                // in "<new>\n(Old: <old>)". Any other state shows only the current rights.
                return this.baseElement.State == State.Modified
                           ? string.Format(
                               "{0}\n({2}: {1})",
                               this.baseElement.RightsString(),
                               this.baseElement.OldRightsString(),
                               "Old")
                           : this.baseElement.RightsString();
            }
        }
        public string Inherit => this.baseElement.Inherit.ToString();

        public string Propagate => this.baseElement.Propagate.ToString();

        public string Account => this.baseElement.Account;

        public string SID => this.baseElement.SID;

        public State State => this.baseElement.State;

        public PermissionRuleItem(IPermissionDifferenceRule baseEl, PermissionItem parent)
        {
            this.baseElement = baseEl;
            this.parentElement = parent;

            // IsShowed starts true and raises no event when changed; PermissionItem skips rules
            // where it is false.
            this.IsShowed = true;
        }

        public void OnPropertyChanged(PropertyChangedEventArgs e)
        {
            if (this.PropertyChanged != null) this.PropertyChanged(this, e);
        }

        public void OnPropertyChanged(object sourse, PropertyChangedEventArgs e)
        {
            if (this.PropertyChanged != null) this.PropertyChanged(sourse, e);
        }
    }
}
