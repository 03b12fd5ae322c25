/*
 * A WPF user control exposes a bindable ServiceControlEvent Value, and each time that value
 * changes it passes the new value to the wrapper it set as its own DataContext, so the wrapper can
 * rebuild its item list.
 */
using System.Windows;
using System.Windows.Controls;
using static BusinessLayer.DiffModel.Service;
using MSIGeneratorWPF.BAL.Wrappers;

namespace MSIGeneratorWPF.UI.MainTabs.SysResources {
public partial class ServiceControlEventValueComboBox : UserControl {
  /// <summary>
  /// The default is None, and WPF raises the callback only when the value actually changes, so the
  /// wrapper is not told about the initial None.
  /// </summary>
  public static readonly DependencyProperty ValueProperty =
      DependencyProperty.Register(nameof(Value), typeof(ServiceControlEvent), typeof(ServiceControlEventValueComboBox),
                                  new PropertyMetadata(ServiceControlEvent.None, PropertyChangedCallback));

  public ServiceControlEventValueComboBox() {
    InitializeComponent();
    // The change callback depends on this wrapper staying the DataContext; if something replaces
    // it, later Value changes are ignored.
    DataContext = new ServiceControlEventValueComboBoxWrapper(this);
  }

  public ServiceControlEvent Value {
    get { return (ServiceControlEvent)GetValue(ValueProperty); }
    set { SetValue(ValueProperty, value); }
  }

  private static void PropertyChangedCallback(DependencyObject dependencyObject,
                                              DependencyPropertyChangedEventArgs dependencyPropertyChangedEventArgs) {
    if (!(dependencyObject is ServiceControlEventValueComboBox userControl)) {
      return;
    }

    if (!(userControl.DataContext is ServiceControlEventValueComboBoxWrapper viewModel)) {
      return;
    }

    if (dependencyPropertyChangedEventArgs.NewValue is ServiceControlEvent value) {
      viewModel.UpdateItemsList(value);
    }
  }
}
}
