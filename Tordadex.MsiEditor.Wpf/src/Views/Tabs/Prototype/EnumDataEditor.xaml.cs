/*
 * Edits a grid cell through a combo box whose choices come from EnumValues, while the chosen value
 * lives in Value. Both are dependency properties, so they can be bound from the XAML and the view
 * model. Key handling follows CommonCellEditor, but goes through the combo box: navigation keys,
 * Escape and Tab are forwarded to MoveTextEditCaretIndex, and Return is forwarded only when
 * IsValid holds.
 */
using JetBrains.Annotations;
using Tordadex.MsiEditor.ConfigurationXmlStructure;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Input;

namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
    public partial class EnumDataEditor
    {
        /// <summary>
        /// Registered without metadata, so no callback runs when Value changes; it only stores the
        /// bound value.
        /// </summary>
        public static readonly DependencyProperty ValueProperty = DependencyProperty.Register(
            "Value",
            typeof(object),
            typeof(EnumDataEditor));

        /// <summary>
        /// Also registered without metadata; the combo box's choices come from whatever sequence is
        /// bound here.
        /// </summary>
        public static readonly DependencyProperty EnumValuesProperty = DependencyProperty.Register(
          "EnumValues",
          typeof(IEnumerable<MsiXmlColumnEnumValue>),
          typeof(EnumDataEditor));

        public EnumDataEditor()
        {
            InitializeComponent();
        }

        public object Value
        {
            get
            {
                return GetValue(ValueProperty);
            }
            set
            {
                SetValue(ValueProperty, value);
            }
        }

       [UsedImplicitly]
       public IEnumerable<MsiXmlColumnEnumValue> EnumValues
       {
           get
           {
               return (IEnumerable<MsiXmlColumnEnumValue>)GetValue(EnumValuesProperty);
           }
           set
           {
               SetValue(EnumValuesProperty, value);
           }
       }

        /// <summary>
        /// Unlike CommonCellEditor, this override does not call the base OnLoadedInsideGrid; it
        /// only focuses the combo box and selects its text.
        /// </summary>
        protected override void OnLoadedInsideGrid(object sender, RoutedEventArgs e)
        {
            ComboBoxEdit.Focus();
            ComboBoxEdit.SelectAll();
        }
        public override void ProcessKeyEvent(KeyEventArgs keyEventArgs)
        {
            switch (keyEventArgs.Key)
            {
                case Key.Tab:
                    MoveTextEditCaretIndex(this.ComboBoxEdit, keyEventArgs);
                    break;
                case Key.Return:
                    // An invalid value gets no Return handling, so Return cannot move on from the
                    // cell.
                    if (IsValid)
                    {
                        MoveTextEditCaretIndex(this.ComboBoxEdit, keyEventArgs);
                    }

                    break;
                case Key.Escape:
                case Key.Left:
                case Key.Up:
                case Key.Right:
                case Key.Down:
                case Key.Home:
                case Key.End:
                case Key.Next:
                case Key.Prior:
                    MoveTextEditCaretIndex(this.ComboBoxEdit, keyEventArgs);
                    break;
            }
        }
    }
}
