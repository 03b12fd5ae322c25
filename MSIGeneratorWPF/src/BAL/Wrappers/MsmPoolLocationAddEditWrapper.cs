/*
 * Backs an add/edit form for an MSM pool location. Setting Location rechecks that the directory
 * exists and updates IsValid, whose notification is raised before the one for Location.
 */
using System.ComponentModel;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public class MsmPoolLocationAddEditWrapper : BasicWrapper
    {
        private string location;
        private string action;
        private bool isValid;
        public string Location
        {
            get { return location; }
            // Validity tracks only whether the directory exists at the moment of assignment.
            set { location = value; IsValid = ZlpIOHelper.DirectoryExists(value); OnPropertyChanged(new PropertyChangedEventArgs("Location")); }
        }
        public bool IsValid
        {
            get { return isValid; }
            set { isValid = value; OnPropertyChanged(new PropertyChangedEventArgs("IsValid")); }
        }
        public string Action
        {
            get { return action; }
            set { action = value; OnPropertyChanged(new PropertyChangedEventArgs("Action")); }
        }
    }
}
