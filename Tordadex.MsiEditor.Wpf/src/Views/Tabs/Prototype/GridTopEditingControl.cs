using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using DevExpress.Xpf.Editors;
using ICSharpCode.AvalonEdit;
using Tordadex.MsiEditor.MsiDataModel.Helpers;
using Tordadex.MsiEditor.Wpf.Events;
using Tordadex.MsiEditor.Wpf.Helpers;
using Tordadex.MsiEditor.Wpf.Models.Events;
using Tordadex.MsiEditor.Wpf.ViewModels.Events;
using Tordadex.MsiEditor.Wpf.ViewModels.TablesTab.CellViewModels;
using Microsoft.Practices.Prism.PubSubEvents;
using VALVINEX.Common.Logging;

namespace Tordadex.MsiEditor.Wpf.Views.Tabs.Prototype
{
	/// <summary>
	/// A non selectable content control for datagrid.
	/// </summary>
	public class GridTopEditingControl : ContentControl
	{
		/// <summary>
		/// Holds the cell shown before the latest non-null Value.
		/// </summary>
		private ICellViewModel oldValue;

		/// <summary>
		/// Initializes a new instance of the <see cref="GridTopEditingControl"/> class.
		/// </summary>
		public GridTopEditingControl()
		{
			// Stays subscribed for the control's lifetime and refreshes the shown text on the UI
			// thread.
			CoreHelper.EventAggregator
				.GetEvent<CellValueChangedEvent>()
				.Subscribe(this.CellValueChanged, ThreadOption.UIThread);
		}

		/// <summary>
		/// Gets or sets the read only template.
		/// </summary>
		public DataTemplate ReadOnlyTemplate { get; set; }

		/// <summary>
		/// Gets or sets the template selector.
		/// </summary>
		public GridDataTemplateSelector TemplateSelector { get; set; }

		/// <summary>
		/// Gets or sets the value.
		/// </summary>
		public ICellViewModel Value
		{
			get => (ICellViewModel)this.GetValue(ValueProperty);
			set => this.SetValue(ValueProperty, value);
		}

		/// <summary>
		/// The value property.
		/// </summary>
		public static readonly DependencyProperty ValueProperty =
			DependencyProperty.Register(
				nameof(Value),
				typeof(ICellViewModel),
				typeof(GridTopEditingControl),
				new PropertyMetadata(ValueChanged));

		/// <summary>
		/// Adding and removing only affect the cell that is current at call time. If Value changes
		/// in between, the handler stays attached to the earlier cell.
		/// </summary>
		public void Subscribe()
		{
			if (this.Value != null)
			{
				this.Value.CanceledEditingKeyFieldEvent += this.OnCanceledEditingKeyFieldEvent;
			}
		}

		public void UnSubscribe()
		{
			if (this.Value != null)
			{
				this.Value.CanceledEditingKeyFieldEvent -= this.OnCanceledEditingKeyFieldEvent;
			}
		}

		/// <inheritdoc/>
		protected override void OnKeyDown(KeyEventArgs e)
		{
			try
			{
				// With Alt held WPF reports the key as Key.System, so the switch below does not
				// commit and the press is only swallowed.
				if (e.KeyboardDevice.IsKeyDown(Key.Return) && e.KeyboardDevice.Modifiers == ModifierKeys.Alt)
				{
					e.Handled = true;
				}

				// TextEdit templates are handled first and return. The AvalonEdit editor is used
				// only when no TextEdit is found.
				var textBox = this.FindFirstChild<TextEdit>();
				if (textBox != null)
				{
					switch (e.Key)
					{
						case Key.Return:
							{
								e.Handled = true;

								// Invalid text is discarded: the stored value is shown again and
								// nothing is written to the cell.
								if (textBox.HasValidationError)
								{
									// Setting null first makes the restore a change even if the
									// text already matches.
									textBox.Text = null;
									textBox.Text = this.Value.Value == null
										? string.Empty
										: this.Value.Value.ToString();

									// HUGE HACK
									Keyboard.ClearFocus();
									this.PublishMovingFocusEvent();
								}
								else
								{
									// Null text writes nothing, but focus still goes back to the
									// grid.
									if (textBox.Text != null)
									{
										if (this.Value.Value != null)
										{
											this.Value.Value = textBox.Text;
										}
										else
										{
											// A null stored value first gets a placeholder object,
											// then the text, so the cell's setter runs twice.
											this.Value.Value = new object();
											this.Value.Value = textBox.Text;
										}
									}

									// HUGE HACK
									Keyboard.ClearFocus();
									this.PublishMovingFocusEvent();
								}

								break;
							}

						// Escape reverts the text to the stored value and never writes to the
						// cell.
						case Key.Escape:
							e.Handled = true;
							if (textBox.Text != null)
							{
								textBox.Text = this.Value.Value == null
									? string.Empty
									: this.Value.Value.ToString();
							}

							// HUGE HACK
							Keyboard.ClearFocus();
							this.PublishMovingFocusEvent();
							break;
					}

					// Returning here means keys other than Return and Escape are left unhandled.
					return;
				}

				var editor = this.FindFirstChild<TextEditor>();

				if (editor != null)
				{
					switch (e.Key)
					{
						// This path has no validation check, so Return always writes the editor
						// text.
						case Key.Return:
							{
								e.Handled = true;
								if (editor.Text != null)
								{
									if (this.Value.Value != null)
									{
										this.Value.Value = editor.Text;
									}
									else
									{
										this.Value.Value = new object();
										this.Value.Value = editor.Text;
									}
								}

								Keyboard.ClearFocus();
								this.PublishMovingFocusEvent();
								break;
							}

						case Key.Escape:
							e.Handled = true;
							if (editor.Text != null)
							{
								editor.Text = this.Value.Value == null
									? string.Empty
									: this.Value.Value.ToString();
							}

							Keyboard.ClearFocus();
							this.PublishMovingFocusEvent();
							break;
					}
				}
			}
			catch (Exception ex)
			{
				// Failures, such as a null Value during commit, are logged as warnings and the key
				// is otherwise ignored.
				Logger.Log(LogLevel.Warning, ex.Message);
			}
		}

		/// <summary>
		/// Runs on every Value change. Without a TemplateSelector nothing changes, and a null cell
		/// shows ReadOnlyTemplate with no content.
		/// </summary>
		private static void ValueChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
		{
			var control = d as GridTopEditingControl;
			var newValue = e.NewValue as ICellViewModel;

			if (control == null || control.TemplateSelector == null)
			{
				// Should not happen if template selector set in XAML.
				return;
			}

			if (newValue == null)
			{
				// Value is invalid.
				var textBox = control.FindFirstChild<TextEdit>();

				// Clear content so the selected datagrid cell retains its background color.
				control.Content = null;

				// Use ReadOnlyTemplate if provided, otherwise DataGrid's default style & background will be used.
				control.ContentTemplate = control.ReadOnlyTemplate;
			}
			else
			{
				control.oldValue = e.OldValue as ICellViewModel;
				var textBox = control.FindFirstChild<TextEdit>();

				// Both a null and an empty stored value clear the text to null.
				if (textBox != null && !string.IsNullOrEmpty(
						control.Value.Value?.ToString()))
				{
					textBox.Text = control.Value.Value.ToString();
				}
				else if (textBox != null)
				{
					textBox.Text = null;
				}

				// Clear content so the selected datagrid cell retains its background color.
				control.Content = null;

				// Set content to template value so content appears.
				control.Content = control.Value;

				// Use template selector to retrieve appropriate ItemTemplate value.
				control.ContentTemplate = newValue.ColumnInfo.IsInfoColumn || newValue.ColumnInfo.IsReadOnly || newValue.IsRemoved
					? control.ReadOnlyTemplate
					: control.TemplateSelector.GetTemplate(newValue.ColumnInfo);
			}
		}

		/// <summary>
		/// The argument is ignored. Any published change refreshes the text from this control's own
		/// cell, and a null cell or value shows an empty text.
		/// </summary>
		private void CellValueChanged(object arg)
		{
			var textBox = this.FindFirstChild<TextEdit>();

			if (textBox != null)
			{
				textBox.Text = this.Value == null || this.Value.Value == null
					? string.Empty
					: this.Value.Value.ToString();
			}
			else
			{
				var editor = this.FindFirstChild<TextEditor>();

				if (editor != null)
				{
					editor.Text = this.Value == null || this.Value.Value == null
						? string.Empty
						: this.Value.Value.ToString();
				}
			}
		}

		/// <summary>
		/// Reverts only StandardCellViewModel cells shown in a TextEdit: the text shows the cell's
		/// value again, which the refused key edit left as it was; nothing is written to the cell.
		/// </summary>
		private void OnCanceledEditingKeyFieldEvent(object sender, EventArgs eventArgs)
		{
			var textBox = this.FindFirstChild<TextEdit>();

			if (textBox != null)
			{
				var cellViewModel = this.Value as StandardCellViewModel;

				if (cellViewModel != null)
				{
					textBox.Text = cellViewModel.Value.ToString();
				}
			}
		}

		/// <summary>
		/// Same target as FormulaBarControl's publish. A null Value is logged, not thrown.
		/// </summary>
		private void PublishMovingFocusEvent()
		{
			try
			{
				CoreHelper.EventAggregator.GetEvent<EditingFormulaBarFinishedEvent>()
					.Publish(new GoToItemEventArgs(
						this.Value.Row.Table.TableName,
						this.Value.Row,
						this.Value.ColumnInfo.ColumnName));
			}
			catch (Exception ex)
			{
				Logger.Log(LogLevel.Warning, $"Could not move focus to grid cell. {ex.Message}");
			}
		}
	}
}
