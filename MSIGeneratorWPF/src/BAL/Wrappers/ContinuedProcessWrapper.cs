/*
 * Holds the process-time text for a continue-process window and raises a change notification
 * through the inherited OnPropertyChanged each time ProcessTime is set.
 */
using System.ComponentModel;
using System.Timers;
using BusinessLayer;
using BusinessLayer.Configurations;
using BusinessLayer.TreeProcessing.ImportExport;
using MSIGeneratorWPF.UI.Windows;

namespace MSIGeneratorWPF.BAL.Wrappers
{
    public class ContinuedProcessWrapper : BasicWrapper
    {
        private string _processTime;
        internal ContinueProcessWindow CurrentWindow { get;set; }
        public string ProcessTime { get { return _processTime; } set { _processTime = value; OnPropertyChanged(new PropertyChangedEventArgs("ProcessTime")); } }

    }
}
