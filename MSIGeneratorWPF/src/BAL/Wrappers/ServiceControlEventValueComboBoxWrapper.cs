/*
 * Backs a combo box of check boxes for service control actions and combines the checked actions
 * into one flag value. Each Item refers back to the wrapper: checking Auto unchecks every other
 * item, checking any other item unchecks Auto, and every change runs UpdateValue. UpdateValue ORs
 * the checked flags into Value, which passes the result to the owning control, and builds the
 * display text. UpdateItemsList works the other way, setting the checks from a flag value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using static BusinessLayer.DiffModel.Service;
using MSIGeneratorWPF.Collections;
using MSIGeneratorWPF.Events;
using MSIGeneratorWPF.UI.MainTabs.SysResources;
using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.BAL.Wrappers
{
  public class ServiceControlEventValueComboBoxWrapper : BasicWrapper
  {
    private string displayedValue;
    private ServiceControlEvent value;
    /// <summary>
    /// Control that receives each new combined Value.
    /// </summary>
    private readonly ServiceControlEventValueComboBox element;

    public ServiceControlEventValueComboBoxWrapper(ServiceControlEventValueComboBox element)
    {
      this.element = element;
      // All items start unchecked, so UpdateValue below begins from None and the no-action text.
      ItemsList = new DispatchedObservableCollection<Item>
      {
        new Item(this) {Name = Messages.GetText("Auto"), Value = ServiceControlEvent.Auto},
        new Item(this) {Name = Messages.GetText("Start"), Value = ServiceControlEvent.Start},
        new Item(this) {Name = Messages.GetText("Stop"), Value = ServiceControlEvent.Stop},
        new Item(this) {Name = Messages.GetText("Delete"), Value = ServiceControlEvent.Delete},
        new Item(this) {Name = Messages.GetText("UninstallStart"), Value = ServiceControlEvent.UninstallStart},
        new Item(this) {Name = Messages.GetText("UninstallStop"), Value = ServiceControlEvent.UninstallStop},
        new Item(this) {Name = Messages.GetText("UninstallDelete"), Value = ServiceControlEvent.UninstallDelete}
      };

      UpdateValue();
    }

    public DispatchedObservableCollection<Item> ItemsList { get; set; }

    public string DisplayedValue
    {
      get => displayedValue;
      set
      {
        displayedValue = value;
        OnPropertyChanged("DisplayedValue");
      }
    }

    public ServiceControlEvent Value
    {
      get => value;
      set
      {
        // The control is updated only when the combined value changes.
        if (this.value == value)
          return;
        this.value = value;
        element.Value = value;
        OnPropertyChanged("Value");
      }
    }
    
    /// <summary>
    /// Sets the check of every item except Auto; each change runs that item's IsChecked rules and
    /// UpdateValue.
    /// </summary>
    public void ResetAllExceptAuto(bool val)
    {
      foreach (var item in ItemsList)
      {
        // Matches the item value against Auto, so this works whatever the localized text
        // for Auto is.
        if (item.Value != ServiceControlEvent.Auto)
          item.IsChecked = val;
      }
    }

    /// <summary>
    /// Changes only the Auto item, if the list contains one.
    /// </summary>
    public void ResetAuto(bool val)
    {
      var item = ItemsList.FirstOrDefault(el => el.Value == ServiceControlEvent.Auto);
      if (item != null)
        item.IsChecked = val;
    }

    public void UpdateValue()
    {
      // For example, with Start and Stop checked the value is Start | Stop and the text is 'Start
      // ; Stop' in localized names, in list order rather than click order.
      var combinedValue = ServiceControlEvent.None;
      var checkedNames = new List<string>();

      foreach (var item in ItemsList.Where(item => item.IsChecked))
      {
        checkedNames.Add(item.Name);
        combinedValue |= item.Value;
      }

      Value = combinedValue;
      // With nothing checked, the text shows the no-action message.
      DisplayedValue = checkedNames.Count == 0 ? Messages.GetText("NoAction") : string.Join(" ; ", checkedNames);
    }

    /// <summary>
    /// Sets each item from the flags in val; every assignment goes through IsChecked, so the Auto
    /// rules and UpdateValue run for each item in turn.
    /// </summary>
    public void UpdateItemsList(ServiceControlEvent val)
    {
      foreach (var item in ItemsList)
        item.IsChecked = val.HasFlag(item.Value);
    }

    /// <summary>
    /// One entry of the list. It keeps its parent wrapper so that a change to its check can update
    /// the other items and the combined value.
    /// </summary>
    public class Item : System.ComponentModel.INotifyPropertyChanged
    {
      private string name;
      private ServiceControlEvent value;
      private bool isChecked;
      private bool isSelected;
      private ServiceControlEventValueComboBoxWrapper parentWrapper;

      public Item(ServiceControlEventValueComboBoxWrapper parWrapper)
      {
        this.parentWrapper = parWrapper;
      }

      #region INotifyPropertyChanged

      public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

      #endregion
      
      public bool IsSelected
      {
        get => isSelected;
        set
        {
          if (isSelected == value)
            return;
          isSelected = false;
          OnPropertyChanged("IsSelected");
        }
      }

      public string Name
      {
        get => name;
        set
        {
          if (name == value)
            return;
          name = value;
          OnPropertyChanged("Name");
        }
      }

      public ServiceControlEvent Value
      {
        get => value;
        set
        {
          if (this.value == value)
            return;
          this.value = value;
          OnPropertyChanged("Value");
        }
      }

      public bool IsChecked
      {
        get => isChecked;
        set
        {
          if (isChecked == value)
            return;
          isChecked = value;
          // Only checking applies the Auto rule; unchecking just recomputes the value.
          if (isChecked)
          {
            if (Value == ServiceControlEvent.Auto)
              parentWrapper.ResetAllExceptAuto(false);
            else
              parentWrapper.ResetAuto(false);
          }

          // Runs after the other items have been reset, so the value reflects the final set of
          // checks; each nested reset has already run UpdateValue as well.
          parentWrapper.UpdateValue();
          OnPropertyChanged("IsChecked");
        }
      }

      /// <summary>
      /// Raises PropertyChanged for the named property when there are listeners.
      /// </summary>
      public void OnPropertyChanged(string propertyName)
      {
        if (PropertyChanged != null)
          PropertyChanged.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
      }
    }
  }

}
