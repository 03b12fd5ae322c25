using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Tordadex.MsiEditor.Constants.Enums;
using Tordadex.MsiEditor.Lookup;
using Tordadex.MsiEditor.MsiDataModel;
using VALVINEX.Common.UI.Core;

namespace Tordadex.MsiEditor.Wpf.ViewModels
{
    /// <summary>
    /// A value edited outside the grid: its column's description, the value and what the cell editors
    /// offer for it (lookup lists, flags).
    /// </summary>
    public abstract class CellEditViewModel : ViewModelBase
    {
        private object value;
        private string errorText;

        public string ColumnName { get; set; }

        public Type Type { get; set; }

        public bool IsRequired { get; set; }

        public int Size { get; set; }

        public object Value
        {
            get { return value; }
            set { this.value = value; OnPropertyChanged(nameof(Value)); }
        }

        public object OldValue { get; set; }

        public bool CanUse { get; set; }

        public ValidationColumnType SoftValidationColumnType { get; set; }

        public MsiXmlColumnType LookupType { get; set; }

        public bool IsKeyColumn { get; set; }

        public MsiTable Table { get; set; }

        public string ErrorText
        {
            get { return errorText; }
            set { errorText = value; OnPropertyChanged(nameof(ErrorText)); }
        }

        public SpecialLookupType SpecialLookupType { get; set; }

        public IEnumerable<SpecialLookupCollectionItem> SpecialLookup { get; set; }

        public IEnumerable<string> Lookup { get; set; }

        public ObservableCollection<MaskedAttributeCollectionItem> MaskedAttributes { get; set; }
    }

    /// <summary>A column of the add-row dialog: the new row's value there, beside the other columns.</summary>
    public class NewRowViewModel : CellEditViewModel
    {
        /// <summary>Every column of the new row (this one included).</summary>
        public List<NewRowViewModel> NewRowViewModels { get; set; } = new List<NewRowViewModel>();
    }

    /// <summary>A cell of a row edited in one of the tabs.</summary>
    public class CellViewModelForTabs : CellEditViewModel
    {
        public MsiRow CurrentRow { get; set; }
    }
}
