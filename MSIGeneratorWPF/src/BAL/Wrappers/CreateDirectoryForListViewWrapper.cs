/*
 * Backs a dialog in which the user picks a parent directory from a combo box and types the name of
 * a folder to create there. Initialize must run first: it fills the title, the list, the selected
 * entry and the prompt, stores the two optional regexes and resets the shared Result to Cancel.
 * Each change to Input runs Validate, which sets IsWrongFormat and HasWrongChars. Those raise
 * notifications for the hint, the error text and IsOkEnabled, and the OK command's can-execute
 * check reads IsOkEnabled. Ok and Close record the outcome in the static Result before asking
 * Pools to close the form.
 */
using BusinessLayer.Common.Messaging;
using MSIGeneratorWPF.Helpers;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Input;
using ZetaLongPaths;
using VALVINEX.Common.UI.Core;

namespace MSIGeneratorWPF.BAL.Wrappers
{
  public class CreateDirectoryForListViewWrapper : BasicWrapper
  {
    private string text;
    private string textForComboBox;
    private IEnumerable<string> itemSourceForComboBox;
    private string selectedItem;
    private string title;
    private string input;
    /// <summary>
    /// Optional pattern that the whole input must match; while it is null the format check is off
    /// and IsWrongFormat reads false.
    /// </summary>
    private Regex mask;
    /// <summary>
    /// Optional pattern whose matches count as disallowed characters; while it is null the
    /// character check is off.
    /// </summary>
    private Regex wrongChars;
    private bool isWrongFormat;
    private bool hasWrongChars;
    private string messageBtnOk;
    private string textBeforeSelectedItem;
    private string textAfterSelectedItem;
    private string selectedItemText;

    /// <summary>
    /// Static, so every instance shares one outcome, which callers read after the form closes;
    /// Initialize resets it to Cancel.
    /// </summary>
    public static MessageBoxResult Result { get; private set; }
    /// <summary>
    /// Each get builds a new command object; LoadedForm expects the dialog's TextBox as its
    /// argument.
    /// </summary>
    public ICommand LoadedFormCommand => new BaseCommand((object args) => LoadedForm(args));
    public ICommand CloseFormCommand => new BaseCommand((object args) => CloseForm(args));
    public ICommand CloseCommand => new BaseCommand((object args) => Close(args));
    /// <summary>
    /// Can-execute reads IsOkEnabled, so OK is disabled while the input fails either check.
    /// </summary>
    public ICommand OkCommand => new BaseCommand(args => Ok(args), args => IsOkEnabled);
    public string Input
    {
      get => input;
      set
      {
        if (value == input)
          return;
        input = value;
        OnPropertyChanged("Input");
        // Validation runs only when the text actually changed, after listeners have been told
        // about the new Input.
        Validate();
      }
    }
    public List<string> WrongChars { get; private set; }
    public string Hint { get; set; }
    public bool IsWrongFormat
    {
      // Reports a format error only when a mask exists, a hint text is set and the last check
      // failed.
      get => mask != null && !string.IsNullOrEmpty(Hint) && isWrongFormat;
      private set
      {
        // Ignored while there is no mask, so the stored flag keeps its last value.
        if (value == isWrongFormat || mask == null)
          return;
        isWrongFormat = value;
        OnPropertyChanged("HintVisibility");
        OnPropertyChanged("IsOkEnabled");
      }
    }
    public Visibility HintVisibility => !IsWrongFormat ? Visibility.Collapsed : Visibility.Visible;
    public Visibility ErrorVisibility => !HasWrongChars ? Visibility.Collapsed : Visibility.Visible;
    public bool HasWrongChars
    {
      get => wrongChars != null && hasWrongChars;
      private set
      {
        if (wrongChars == null)
          return;
        hasWrongChars = value;
        // The name matches the ErrorMesage property, so the error text is re-read after each
        // check.
        OnPropertyChanged("ErrorMesage");
        OnPropertyChanged("ErrorVisibility");
        OnPropertyChanged("HintVisibility");
        OnPropertyChanged("IsOkEnabled");
      }
    }
    public bool IsOkEnabled => !IsWrongFormat && !HasWrongChars;
    public string ErrorMesage => "Wrong characters: '" + string.Join("', '", WrongChars) + "'";
    public string Title
    {
      get => title;
      set
      {
        title = value;
        OnPropertyChanged("Title");
      }
    }
    public string Text
    {
      get => text;
      set
      {
        if (!(value != text))
          return;
        text = value;
        OnPropertyChanged("Text");
      }
    }
    public string TextForComboBox
    {
      get => textForComboBox;
      set
      {
        textForComboBox = value;
        OnPropertyChanged("TextForComboBox");
      }
    }
    public string SelectedItem
    {
      get => selectedItem;
      set
      {
        selectedItem = value;
        OnPropertyChanged("SelectedItem");
        // Choosing another directory rebuilds the prompt around the new path.
        Text = GetTextForTextBox(value);
      }
    }
    public string MessageBtnOk => messageBtnOk;
    public IEnumerable<string> ItemSourceForComboBox
    {
      get => itemSourceForComboBox;
      set
      {
        itemSourceForComboBox = value;
        OnPropertyChanged("ItemSourceForComboBox");
      }
    }

    public string SelectedItemText
    {
      get => selectedItemText;
      set
      {
        selectedItemText = value;
        OnPropertyChanged(nameof(SelectedItemText));
      }
    }

    public string TextAfterSelectedItem
    {
      get => textAfterSelectedItem;
      set
      {
        textAfterSelectedItem = value;
        OnPropertyChanged(nameof(TextAfterSelectedItem));
      }
    }

    public string TextBeforeSelectedItem
    {
      get => textBeforeSelectedItem;
      set
      {
        textBeforeSelectedItem = value;
        OnPropertyChanged(nameof(TextBeforeSelectedItem));
      }
    }

    public void Initialize(
      string formTitle,
      IEnumerable<string> includedDirectories,
      string selectedItemInComboBox,
      string textAboveComboBox,
      string textAboveTextBox = null,
      Regex hintMask = null,
      Regex errorMask = null)
    {
      Title = string.IsNullOrEmpty(formTitle) ? "Select Folder" : formTitle;
      ItemSourceForComboBox = includedDirectories;
      // With no preselected entry the first directory is used, or null for an empty list.
      SelectedItem = string.IsNullOrEmpty(selectedItemInComboBox) ? ItemSourceForComboBox.FirstOrDefault() : selectedItemInComboBox;
      TextForComboBox = string.IsNullOrEmpty(textAboveComboBox) ? Messages.GetText("SELECT_FOLDER_FOR_FOLDER_LISTVIEW") : textAboveComboBox;
      // An explicit prompt replaces the one the SelectedItem setter has just built.
      Text = string.IsNullOrEmpty(textAboveTextBox) ? GetTextForTextBox(SelectedItem) : textAboveTextBox;
      // The regexes are stored before the flags below are set, because both flag setters ignore
      // assignments while their regex is null.
      mask = hintMask;
      wrongChars = errorMask;
      WrongChars = new List<string>();
      messageBtnOk = Messages.GetText("MessageBtnCreate");
      // Starts as wrong format, so with a mask and a hint OK stays disabled until the first
      // matching input.
      IsWrongFormat = true;
      HasWrongChars = false;
      Hint = Messages.GetText("NON_VALID_FOLDER_NAME");
      Result = MessageBoxResult.Cancel;
    }

    private void Validate()
    {
      if (mask != null)
        IsWrongFormat = !mask.IsMatch(Input);
      // Cleared on every pass, so the list holds only characters found in the current input.
      WrongChars.Clear();
      if (wrongChars == null)
        return;
      MatchCollection matches = wrongChars.Matches(Input);
      if (matches.Count > 0)
      {
        // Duplicates are dropped. With a pattern matching '*' or '?', the input a*b*c? yields
        // ['*', '?'], and ErrorMesage reads Wrong characters: '*', '?'.
        for (int index = 0; index < matches.Count; ++index)
        {
          if (!WrongChars.Contains(matches[index].Value))
            WrongChars.Add(matches[index].Value);
        }
        HasWrongChars = true;
      }
      else
        HasWrongChars = false;
    }

    private void LoadedForm(object args)
    {
      // Focus moves only when the command receives a TextBox; any other argument is ignored.
      if (!(args is System.Windows.Controls.TextBox textBox))
        return;
      textBox.Focus();
    }

    /// <summary>
    /// Leaves Result untouched, so Ok and Close set it before calling this.
    /// </summary>
    private void CloseForm(object args) => Pools.Close(FormName.CreateDirectoryForListView);

    private void Ok(object args)
    {
      Result = MessageBoxResult.OK;
      CloseForm(null);
    }

    private void Close(object args)
    {
      Result = MessageBoxResult.Cancel;
      CloseForm(null);
    }

    private string GetTextForTextBox(string path)
    {
      var text = string.Format("{0} {1} ", Messages.GetText("ENTER_FOLDER_NAME"), Messages.GetText("TO_CREATE_IT_IN"));
      TextBeforeSelectedItem = text;
      // The location is called 'drive' when taking the directory part of the path leaves it
      // unchanged, and 'folder' otherwise.
      string locationKind = string.Format("{0}", string.Equals(path, ZlpPathHelper.GetDirectoryPathNameFromFilePath(path))
        ? "drive"
        : "folder");
      TextAfterSelectedItem = locationKind;
      SelectedItemText = string.Format("'{0}'", path);
      // The prompt is also stored in three parts; the returned string joins them as prefix, the
      // path in single quotes, then 'drive' or 'folder'.
      return text + "'" + path + "' " + locationKind;
    }
  }
}
