using System;
using System.Windows;
using BusinessLayer.Common;
using MSIGeneratorWPF.BAL;

namespace MSIGeneratorWPF.UI.Settings
{
    /// <summary>
    /// Edits a copy of an exclusion rule; after OK, IsOk is true and Item holds the edited rule.
    /// </summary>
    public partial class ModifyExclusionItemWindow : Window
    {
        public ModifyExclusionItemWindow(ExcItem item)
        {
            InitializeComponent();
            Item = new ExcItem(item.Action, item.Resource, item.Location, item.Name, item.Value, item.LocationText, item.NameText, item.ValueText);
            cbAction.ItemsSource = Enum.GetValues(typeof(ActionType));
            DataContext = Item;
        }

        public ExcItem Item { get; }

        public bool IsOk { get; private set; }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            IsOk = true;
            Close();
        }
    }
}
