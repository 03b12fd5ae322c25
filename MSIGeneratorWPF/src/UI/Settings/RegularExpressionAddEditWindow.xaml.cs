/*
 * Backs the dialog that adds or edits one regular-expression rule for the list that opened it. The
 * dialog's data and the calling list are both fetched from Pools by FormName. The list's FormType
 * decides which collection, on the profile-settings or configuration wrapper, receives the rule.
 * Saving with a rule selected removes that rule and adds a newly built one, so an edit is a
 * replace.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;
using BusinessLayer.Common;
using MSIGeneratorWPF.BAL;
using MSIGeneratorWPF.BAL.Wrappers;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MessageBox;
using BusinessLayer.Common.Messaging;

namespace MSIGeneratorWPF.UI.Settings
{
	public partial class RegularExpressionAddEditWindow : Window
	{
		public RegularExpressionAddEditWindow()
		{
			try
			{
				InitializeComponent();
				// XAML bindings write into this shared wrapper, which btnSave_Click reads back
				// from Pools.
				DataContext = Pools.GetWrapper(FormName.RegularExpressionAddEdit);
				var listWrapper = Pools.GetWrapper(FormName.RegularExpressionList) as RegularExpressionListWrapper;
				// Without a list wrapper there is no FormType to check, so the inclusion panel
				// keeps its XAML default visibility.
				if (listWrapper == null)
				{
					return;
				}
				// Installer file-type rules carry no include/exclude action, which matches the
				// shorter constructor used for them on save.
				if (listWrapper.FormType != RegExpType.AppInstallerFiles)
				{
					spInclusion.Visibility = Visibility.Visible;
				}
			}
			catch (Exception e)
			{
				// Setup errors are logged and shown instead of thrown, so the window still opens.
				Logger.Log(LogLevel.Error, e, e.Message);
				ValvinexMessageBox.Show("Error", e.Message, ValvinexMessageBoxImage.Error);
			}
		}

		private void btnCancel_Click(object sender, RoutedEventArgs e)
		{
			Pools.Close(FormName.RegularExpressionAddEdit);
		}

		private void btnSave_Click(object sender, RoutedEventArgs e)
		{
			// An invalid regex flagged by the text box's validation blocks saving without a
			// message.
			if (RegexpTextBox.HasError)
				return;
			var profileSettingsWrapper = Pools.GetWrapper(FormName.ProfileSettings) as ProfileSettingsWrapper;
			var configurationWrapper = Pools.GetWrapper(FormName.Configuration) as ConfigurationWrapper;
			var listWrapper = Pools.GetWrapper(FormName.RegularExpressionList) as RegularExpressionListWrapper;
			if (listWrapper != null)
			{
				var addEditWrapper = Pools.GetWrapper(FormName.RegularExpressionAddEdit) as RegularExpressionAddEditWrapper;
				// Whitespace-only input counts as empty: "   " trims to "" and stops the save
				// before any collection changes.
				if (addEditWrapper != null && (String.IsNullOrEmpty(addEditWrapper.RegExp) || string.IsNullOrEmpty(addEditWrapper.RegExp.Trim())))
				{
					MsgBoxWPFWrapper.ShowMessage("No value name for RegExp", Messages.GetText("No_value_for_RegExp"));
					return;
				}
				// A selected rule means edit mode: it is removed here and its rebuilt form is
				// added below.
				if (listWrapper.SelectedRegExp != null)
				{
					switch (listWrapper.FormType)
					{
						// FormType values not listed in this switch remove nothing.
						case RegExpType.AppSetting:
							if (configurationWrapper != null) configurationWrapper.ConfigModel.AppSettingRegExps.Remove(listWrapper.SelectedRegExp);
							break;
						case RegExpType.AppInstallerFiles:
							if (profileSettingsWrapper != null) profileSettingsWrapper.FileTypesRegExp.Remove(listWrapper.SelectedRegExp);
							break;
						case RegExpType.Shortcuts:
							if (profileSettingsWrapper != null) profileSettingsWrapper.ShortcutRegExps.Remove(listWrapper.SelectedRegExp);
							break;
						case RegExpType.IniFile:
							if (configurationWrapper != null) configurationWrapper.ConfigModel.IniFileRegExps.Remove(listWrapper.SelectedRegExp);
							break;
						case RegExpType.FileAppend:
							if (configurationWrapper != null)
							{
								configurationWrapper.ConfigModel.AppendedFileRegExps.Remove(listWrapper.SelectedRegExp);
							}
							break;
					}
				}

				if (addEditWrapper != null)
				{
					switch (listWrapper.FormType)
					{
						// Enum.GetName turns each selected value into an enum member name, using
						// the applied-to enum that fits the rule kind.
						case RegExpType.AppSetting:
							if (configurationWrapper != null)
							{
								configurationWrapper.ConfigModel.AppSettingRegExps.Add(
									new RegularExpression((RegExpType)addEditWrapper.SelectedRegExpType,
										Enum.GetName(typeof(ActionType), addEditWrapper.SelectedIncl),
										Enum.GetName(typeof(AppliedToTypeForAppSetting), addEditWrapper.SelectedAppliedTo),
										addEditWrapper.RegExp, addEditWrapper.Description));
							}
							break;
						case RegExpType.AppInstallerFiles:
							if (profileSettingsWrapper != null)
							{
								profileSettingsWrapper.FileTypesRegExp.Add(
									new RegularExpression((RegExpType)addEditWrapper.SelectedRegExpType,
										Enum.GetName(typeof(AppliedToTypeForFileExtension), addEditWrapper.SelectedAppliedTo),
										addEditWrapper.RegExp, addEditWrapper.Description));
							}
							break;
						case RegExpType.Shortcuts:
							if (profileSettingsWrapper != null)
							{
								profileSettingsWrapper.ShortcutRegExps.Add(
									new RegularExpression((RegExpType)addEditWrapper.SelectedRegExpType,
										Enum.GetName(typeof(ActionType), addEditWrapper.SelectedIncl),
										Enum.GetName(typeof(AppliedToTypeForShotcuts), addEditWrapper.SelectedAppliedTo),
										addEditWrapper.RegExp, addEditWrapper.Description));
							}
							break;
						case RegExpType.IniFile:
							if (configurationWrapper != null)
							{
								configurationWrapper.ConfigModel.IniFileRegExps.Add(
									new RegularExpression((RegExpType)addEditWrapper.SelectedRegExpType,
										Enum.GetName(typeof(ActionType), addEditWrapper.SelectedIncl),
										Enum.GetName(typeof(AppliedToTypeForSnapFiles), addEditWrapper.SelectedAppliedTo),
										addEditWrapper.RegExp, addEditWrapper.Description));
							}
							break;
						case RegExpType.FileAppend:
							if (configurationWrapper != null)
							{
								configurationWrapper.ConfigModel.AppendedFileRegExps.Add(
									new RegularExpression((RegExpType)addEditWrapper.SelectedRegExpType,
										Enum.GetName(typeof(ActionType), addEditWrapper.SelectedIncl),
										Enum.GetName(typeof(AppliedToTypeForSnapFiles), addEditWrapper.SelectedAppliedTo),
										addEditWrapper.RegExp, addEditWrapper.Description));
							}
							break;
					}
					// The dialog closes only when an add/edit wrapper was found.
					Pools.Close(FormName.RegularExpressionAddEdit);
				}
			}
		}

		private void Window_Closed(object sender, EventArgs e)
		{
			Pools.Close(FormName.RegularExpressionAddEdit);
		}

		private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e)
		{
			// Marking the event handled stops WPF from also navigating to the link itself.
			Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri));
			e.Handled = true;
		}
	}
}
