/*
 * Provides a modal message box that can also ask for a line of text, checked by optional regexes,
 * or for a choice from a list. ShowMessage stores its settings in static fields, which every
 * instance reads. It then gets the dialog's wrapper from Pools, prepares it, shows the form
 * modally and returns the wrapper's DialogResult once the form closes. Typing runs Validate, whose
 * flags drive the hint, the error text and IsOkEnabled. Ok builds a result carrying the typed text
 * or the chosen item, and Close records Cancel.
 */
using MSIGeneratorWPF.Events;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using BusinessLayer.Common.Messaging;
using VALVINEX.Common.UI.Core;

namespace MSIGeneratorWPF.BAL.Wrappers
{
  public class MsgBoxWPFWrapper : BasicWrapper
  {
    /// <summary>
    /// Static: these settings belong to the last ShowMessage call, and every instance sees them.
    /// </summary>
    private static string title;
    private static string text;
    private static string messageBtnOk;
    private static Regex mask;
    private static string hint;
    private static Regex wrongChars;
    private static string wrongCharsHint;
    private static bool showInput;
    private static bool showList;
    private static bool showCancel;
    private static IEnumerable<string> itemSourceForComboBox;
    private static string selectedItem;
    /// <summary>
    /// Per-instance state that Validate works on.
    /// </summary>
    private string input;
    private bool hasWrongChars;
    private bool isWrongFormat;

    public MsgBoxWPFWrapper()
    {
      // A new wrapper reports Cancel until Ok or Close replaces the result.
      DialogResult = new Result(MessageBoxResult.Cancel);
      WrongChars = new List<string>();
    }

    public Visibility CancelVisibility => showCancel ? Visibility.Visible : Visibility.Collapsed;

    /// <summary>
    /// The hint is shown only when the input box is in use and the format check has failed.
    /// </summary>
    public Visibility HintVisibility => !showInput ? Visibility.Collapsed
      : !IsWrongFormat ? Visibility.Collapsed
      : Visibility.Visible;

    public Visibility ErrorVisibility => !showInput ? Visibility.Collapsed
      : !HasWrongChars ? Visibility.Collapsed
      : Visibility.Visible;

    public string Title => title;

    public string Text => text;

    public string MessageBtnOk => messageBtnOk;

    public string Input
    {
      get => input;
      set
      {
        if (value == input)
          return;
        input = value;
        OnPropertyChanged(new PropertyChangedEventArgs("Input"));
        Validate();
      }
    }

    public bool IsInput
    {
      get => showInput;
      set
      {
        if (value == showInput)
          return;
        showInput = value;
        OnPropertyChanged("IsInput");
      }
    }

    public bool IsComboBoxShow
    {
      get => showList;
      set
      {
        if (value == showList)
          return;
        showList = value;
        OnPropertyChanged("IsComboBoxShow");
      }
    }

    public List<string> WrongChars { get; private set; }

    public bool HasWrongChars
    {
      get => wrongChars != null && hasWrongChars;
      private set
      {
        if (wrongChars == null)
          return;
        hasWrongChars = value;
        OnPropertyChanged(new PropertyChangedEventArgs("ErrorMesage"));
        OnPropertyChanged(new PropertyChangedEventArgs("ErrorVisibility"));
        OnPropertyChanged(new PropertyChangedEventArgs("HintVisibility"));
        OnPropertyChanged(new PropertyChangedEventArgs("IsOkEnabled"));
      }
    }

    public string Hint => hint;

    public bool IsWrongFormat
    {
      // Reports a format error only when a mask and a hint text both exist and the last check
      // failed.
      get => mask != null && !string.IsNullOrEmpty(hint) && isWrongFormat;
      private set
      {
        if (value == isWrongFormat || mask == null)
          return;
        isWrongFormat = value;
        OnPropertyChanged(new PropertyChangedEventArgs("HintVisibility"));
        OnPropertyChanged(new PropertyChangedEventArgs("IsOkEnabled"));
      }
    }

    public bool IsOkEnabled => !IsWrongFormat && !HasWrongChars;

    /// <summary>
    /// Uses the caller's label or the default one, e.g. Wrong characters: '&lt;', '&gt;'.
    /// </summary>
    public string ErrorMesage =>
      (wrongCharsHint ?? "Wrong characters") + ": '" + string.Join("', '", WrongChars) + "'";

    public Result DialogResult { get; private set; }

    public string SelectedItem
    {
      get => selectedItem;
      set
      {
        selectedItem = value;
        OnPropertyChanged(new PropertyChangedEventArgs("SelectedItem"));
      }
    }

    public IEnumerable<string> ItemSourceForComboBox
    {
      get => itemSourceForComboBox;
      set
      {
        itemSourceForComboBox = value;
        OnPropertyChanged(new PropertyChangedEventArgs("ItemSourceForComboBox"));
      }
    }

    public ICommand CloseCommand => new BaseCommand(args => Close(args));

    public ICommand OkCommand => new BaseCommand(args => Ok(args));

    /// <summary>
    /// Blocks until the dialog closes, and returns null if the pool gives no wrapper of this type.
    /// </summary>
    public static Result ShowMessage(
      string titleText,
      string messageText,
      bool isInput = false,
      bool showCancelButton = false,
      Regex inputMask = null,
      string maskText = null,
      Regex inputWronChars = null,
      string wrongCharsText = null,
      IEnumerable<string> comboBoxList = null,
      string comboBoxSelectedItem = null,
      string textBtnOk = null,
      string defaultValue = null)
    {
      // The pool makes this wrapper on first ask (Pools.GetWrapper).
      if (!(Pools.GetWrapper(FormName.MsgBoxWPF) is MsgBoxWPFWrapper wrapper))
        return null;
      title = titleText;
      text = messageText;
      messageBtnOk = textBtnOk ?? Messages.GetText("MessageBtnOk");
      showCancel = showCancelButton;
      showInput = isInput;
      // The regexes and their texts are kept only when a Cancel button is requested; otherwise
      // both checks are switched off.
      if (!showCancel)
      {
        mask = null;
        wrongChars = null;
        hint = null;
        wrongCharsHint = null;
      }
      else
      {
        mask = inputMask;
        hint = maskText;
        wrongChars = inputWronChars;
        wrongCharsHint = wrongCharsText;
        // Starts as wrong format, so with a mask and a hint Ok refuses until the input matches.
        wrapper.IsWrongFormat = true;
        wrapper.HasWrongChars = false;
      }
      // An input box always comes with Cancel. Assigning the default value runs Validate only if
      // it differs from the current Input.
      if (isInput)
      {
        showCancel = true;
        wrapper.Input = defaultValue;
      }
      // A list replaces the input box, and Ok then returns the selected item instead of the text.
      if (comboBoxList != null)
      {
        showInput = false;
        showList = true;
        wrapper.ItemSourceForComboBox = comboBoxList;
        wrapper.SelectedItem = comboBoxSelectedItem;
      }
      else
      {
        // Clears list state left over from an earlier call, because these fields are static.
        wrapper.ItemSourceForComboBox = null;
        wrapper.SelectedItem = null;
        showList = false;
      }
      Pools.ShowDialog(FormName.MsgBoxWPF);
      return wrapper.DialogResult;
    }

    private void Validate()
    {
      if (mask != null)
        IsWrongFormat = !mask.IsMatch(Input ?? string.Empty);
      WrongChars.Clear();
      if (wrongChars == null)
        return;
      MatchCollection matches = wrongChars.Matches(Input ?? string.Empty);
      if (matches.Count > 0)
      {
        for (int index = 0; index < matches.Count; ++index)
        {
          // Each disallowed character is listed once, however often it occurs.
          if (!WrongChars.Contains(matches[index].Value))
            WrongChars.Add(matches[index].Value);
        }
        HasWrongChars = true;
      }
      else
        HasWrongChars = false;
    }

    private void Close(object args)
    {
      DialogResult = new Result(MessageBoxResult.Cancel);
      Pools.Close(FormName.MsgBoxWPF);
    }

    private void Ok(object args)
    {
      // The command has no can-execute check, so invalid input is rejected here and the dialog
      // stays open.
      if (!IsOkEnabled)
        return;
      // Returns the typed text when no list was given, and the selected item otherwise.
      DialogResult = new Result(MessageBoxResult.OK, itemSourceForComboBox == null ? Input : SelectedItem);
      Pools.Close(FormName.MsgBoxWPF);
    }

    /// <summary>
    /// Outcome of one dialog: the button pressed, plus the text or item chosen, which is empty when
    /// only a button is reported.
    /// </summary>
    public class Result
    {
      public Result(MessageBoxResult buttons)
      {
        ButtonClicked = buttons;
        Text = string.Empty;
      }

      public Result(MessageBoxResult buttons, string text)
      {
        ButtonClicked = buttons;
        Text = text;
      }

      public MessageBoxResult ButtonClicked { get; private set; }

      public string Text { get; set; }
    }
  }
}
