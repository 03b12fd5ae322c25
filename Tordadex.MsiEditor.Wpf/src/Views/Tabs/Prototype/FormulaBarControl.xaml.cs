/*
 * Code-behind for a formula bar that edits the grid's current cell through EditingControl1 and
 * shows a button panel, NaviStackPanel, only while an editable cell is being edited. The panel
 * starts collapsed, and aggregator events and focus changes open and close it. Gaining focus
 * attaches the editing control's handler for refused key-field edits, and losing focus detaches
 * it. Clicking the bar or its apply area ends editing by publishing EditingFormulaBarFinishedEvent
 * with the cell's table, row and column, which sends focus back to that grid cell.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.Xpf.Editors;
using ICSharpCode.AvalonEdit;
using Tordadex.MsiEditor.MsiDataModel.Helpers;
using Tordadex.MsiEditor.Wpf.Events;
using Tordadex.MsiEditor.Wpf.Helpers;
using Tordadex.MsiEditor.Wpf.ViewModels.Events;
using Tordadex.MsiEditor.Wpf.ViewModels.TablesTab.CellViewModels;
using Microsoft.Practices.Prism.PubSubEvents;
using VALVINEX.Common.Logging;

namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
	/// <summary>
	/// Interaction logic for FormulaBarControl.xaml
	/// </summary>
	public partial class FormulaBarControl
	{
		public FormulaBarControl()
		{
			this.InitializeComponent();

			this.NaviStackPanel.Visibility = Visibility.Collapsed;

			// Opening the panel is marshalled to the UI thread; the collapse subscription below
			// keeps the aggregator's default thread option.
			CoreHelper.EventAggregator
				.GetEvent<AttributeChangedEvent>()
				.Subscribe(this.ButtonPanelSetVisible, ThreadOption.UIThread);

			CoreHelper.EventAggregator
				.GetEvent<CurrentTableChangeEvent>()
				.Subscribe(this.ButtonPanelSetCollapse);
		}

		/// <summary>
		/// Registered without metadata, so setting CurentCell runs no callback; it is only read
		/// when the bar gets focus.
		/// </summary>
		public static readonly DependencyProperty CurentCellProperty =
			DependencyProperty.Register(
				"CurentCell",
				typeof(ICellViewModel),
				typeof(FormulaBarControl));

		public ICellViewModel CurentCell
		{
			get => (ICellViewModel)this.GetValue(CurentCellProperty);
			set => this.SetValue(CurentCellProperty, value);
		}

		private void UIElement_OnPreviewMouseDown(object sender, MouseButtonEventArgs e)
		{
			this.NaviStackPanel.Visibility = Visibility.Collapsed;

			var textEdit = this.FindFirstChild<TextEdit>();

			// Huge HACK ~~Hello Windows 95~~
			Keyboard.ClearFocus();

			if (textEdit != null)
			{
				// The editor text is reset from the cell's stored value, which drops unsaved
				// typing; a null value shows as empty.
				if (this.EditingControl1.Value.Value == null)
				{
					textEdit.Text = string.Empty;
				}
				else
				{
					// Emptying the text first means the last assignment always changes it, even
					// when it already held the same string.
					textEdit.Text = string.Empty;
					textEdit.Text = this.EditingControl1.Value.Value.ToString();
				}
			}

			var editor = this.FindFirstChild<TextEditor>();
			if (editor != null)
			{
				Keyboard.ClearFocus();
				editor.Text = this.EditingControl1.Value.Value == null
					? string.Empty
					: this.EditingControl1.Value.Value.ToString();
			}

			this.PublishMovingFocusEvent(this.EditingControl1.Value);
		}

		private void UIElement_OnGotFocus(object sender, RoutedEventArgs e)
		{
			try
			{
				// A null cell returns early and leaves the panel as it was.
				if (this.CurentCell == null)
				{ return; }

				if (this.CurentCell.IsRemoved || this.CurentCell.ColumnInfo.IsReadOnly)
				{
					this.NaviStackPanel.Visibility = Visibility.Collapsed;
				}
				else
				{
					this.NaviStackPanel.Visibility = Visibility.Visible;
					// Subscribe hooks the handler onto the Value that is current now, and
					// UnSubscribe on focus loss detaches from whatever Value is current then.
					this.EditingControl1.Subscribe();
				}
			}
			catch (Exception ex)
			{
				Logger.Log(LogLevel.Error, $"[FormulaBarControl.UIElement_OnGotFocus()]. {ex}");
			}
		}

		private void UIElement_OnLostFocus(object sender, RoutedEventArgs e)
		{
			this.NaviStackPanel.Visibility = Visibility.Collapsed;
			this.EditingControl1.UnSubscribe();
		}

		private void ButtonPanelSetVisible(object obj)
		{
			this.NaviStackPanel.Visibility = Visibility.Visible;
		}

		private void ButtonPanelSetCollapse(object obj)
		{
			this.NaviStackPanel.Visibility = Visibility.Collapsed;
		}

		private void ApplyFakeButtonClick(object sender, MouseButtonEventArgs e)
		{
			this.PublishMovingFocusEvent(this.EditingControl1.Value);
		}

		private void PublishMovingFocusEvent(ICellViewModel cellViewModel)
		{
			try
			{
				CoreHelper.EventAggregator.GetEvent<EditingFormulaBarFinishedEvent>()
					.Publish(new GoToItemEventArgs(
						cellViewModel.Row.Table.TableName,
						cellViewModel.Row, 
						cellViewModel.ColumnInfo.ColumnName));
			}
			catch (Exception ex)
			{
				Logger.Log(LogLevel.Warning, $"Could not move focus to grid cell. {ex.Message}");
			}
		}
	}
}
