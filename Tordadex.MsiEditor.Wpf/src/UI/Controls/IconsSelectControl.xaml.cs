/*
 * A user control that shows the image of the bound Icon entry and opens a popup listing every icon
 * part in the lookup icon map of the bound Msi. From the popup the user can pick a part, clear the
 * icon, or import a new one from a file; an import adds a row to the icon table and records an
 * undo step. Changing either the Msi or the Icon property refreshes the list or the shown image,
 * and a change of Msi moves the event subscriptions from the old instance to the new one. Handlers
 * attached to the host window on Loaded, and removed on Unloaded, close the popup.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using Tordadex.MsiEditor.Helpers;
using Tordadex.MsiEditor.MsiDataModel;
using Tordadex.MsiEditor.MsiDataModel.Helpers;
using Tordadex.MsiEditor.MsiDataModel.Lookup.LookupMaps;
using Tordadex.MsiEditor.Wpf.Models.UndoRedoHelpers;
using Tordadex.MsiEditor.Wpf.UI.Windows;
using Tordadex.MsiEditor.Wpf.ViewModels;
using Microsoft.Win32;
using VALVINEX.Common.Logging;
using VALVINEX.Common.UI.Core;
using TranslationByMarkupExtension;

namespace Tordadex.MsiEditor.Wpf.UI.Controls
{
    public partial class IconsSelectControl : UserControl
    {
        /// <summary>
        /// When Msi changes, MsiChangedCallback moves the load and lookup event handlers to the new
        /// instance and rebuilds the list and the image.
        /// </summary>
        public static readonly DependencyProperty MsiProperty = DependencyProperty.Register(
           "Msi", typeof(Msi), typeof(IconsSelectControl),
           new PropertyMetadata(MsiChangedCallback));

        /// <summary>
        /// Nullable: null means no icon, and the NoIcon image is shown.
        /// </summary>
        public static readonly DependencyProperty IconProperty =
            DependencyProperty.Register("Icon", typeof(IconEntry?), typeof(IconsSelectControl), new PropertyMetadata(IconChangedCallback));

        public static readonly DependencyProperty IsButtonOpenEnabledProperty =
           DependencyProperty.Register("IsButtonOpenEnabled", typeof(bool), typeof(IconsSelectControl));

        private ICommand buttonClickCommand;

        /// <summary>
        /// Kept so that UnhookWindow detaches from the same window it attached to, even if the
        /// control is later hosted elsewhere.
        /// </summary>
        private Window hookedWindow;

        private readonly IDispatcherHelper dispatcherHelper;

        /// <summary>
        /// Shown when Icon has no file name, or when the file or index is not found in the icon
        /// map.
        /// </summary>
        private readonly ImageSource NoIcon = new System.Windows.Media.Imaging.BitmapImage(new Uri("/MsiEditor;component/UI/Images/no icon.png", UriKind.Relative));

        public NoIconType NoIconType { get; set; }

        private const int ErrorWindowHeigth = 200;
        private const int ErrorWindowWidth = 400;

        public Msi Msi
        {
            get { return (Msi) GetValue(MsiProperty); }
            set { SetValue(MsiProperty, value); }
        }

        public IconEntry? Icon
        {
            get { return (IconEntry?) GetValue(IconProperty); }
            set { SetValue(IconProperty, value); }
        }

        public bool IsButtonOpenEnabled
        {
            get { return (bool) GetValue(IsButtonOpenEnabledProperty); }
            set { SetValue(IsButtonOpenEnabledProperty, value); }
        }

        public IconsSelectControl()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            dispatcherHelper = CommonServiceLocator.ServiceLocator.Current.GetInstance<IDispatcherHelper>();
        }

        private void OnLoaded(object sender, RoutedEventArgs routedEventArgs)
        {
            // Unhooking first keeps a repeated Loaded event from subscribing the handlers twice.
            UnhookWindow();
            var window = Window.GetWindow(this);

            // A control not hosted in a Window attaches no handlers.
            if (window == null)
            {
                return;
            }

            hookedWindow = window;

            window.PreviewMouseDown += Window_PreviewMouseDown;

            window.LocationChanged += Window_LocationChanged;

            window.LostKeyboardFocus += Window_LostKeyboardFocus;

            window.PreviewKeyDown += Window_PreviewKeyDown;
        }

        private void OnUnloaded(object sender, RoutedEventArgs routedEventArgs)
        {
            UnhookWindow();
        }

        private void UnhookWindow()
        {
            if (hookedWindow == null)
            {
                return;
            }

            hookedWindow.PreviewMouseDown -= Window_PreviewMouseDown;
            hookedWindow.LocationChanged -= Window_LocationChanged;
            hookedWindow.LostKeyboardFocus -= Window_LostKeyboardFocus;
            hookedWindow.PreviewKeyDown -= Window_PreviewKeyDown;
            hookedWindow = null;
        }

        /// <summary>
        /// Closes the popup on a click outside both the popup and the toggle button; clicks on the
        /// button are left to its own toggle.
        /// </summary>
        private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs args)
        {
            if (!PopupControl.IsMouseOver &&
                !IconButton.IsMouseOver)
            {
                PopupControl.IsOpen = false;
            }
        }

        private void Window_LocationChanged(object sender, EventArgs args)
        {
            PopupControl.IsOpen = false;
        }

        private void Window_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs args)
        {
            PopupControl.IsOpen = false;
        }

        private void Window_PreviewKeyDown(object sender, KeyEventArgs args)
        {
            if (args.Key == Key.Escape && PopupControl.IsOpen)
            {
                PopupControl.IsOpen = false;
            }
        }

        private static void MsiChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as IconsSelectControl;

            if (control == null)
            {
                return;
            }

            var newMsi = e.NewValue as Msi;
            var oldMsi = e.OldValue as Msi;

            // Detaching from the old Msi stops it from updating this control after it has been
            // replaced.
            if (oldMsi != null)
            {
                oldMsi.OnCompletelyLoaded -= control.UpdateIcon;
                oldMsi.LookupMaps.LookupsUpdated -= control.UpdateIcon;

                oldMsi.LookupMaps.IconMapUpdated -= control.UpdateList;
            }

            if (newMsi != null)
            {
                newMsi.OnCompletelyLoaded += control.UpdateIcon;
                newMsi.LookupMaps.LookupsUpdated += control.UpdateIcon;
                newMsi.LookupMaps.IconMapUpdated += control.UpdateList;
                // The list and image are built at once; later refreshes arrive through the events
                // subscribed above.
                control.ListBoxImages.ItemsSource = control.CreateIconsCollection();
                control.LoadReloadIcon();
            }
        }

        private static void IconChangedCallback(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var control = d as IconsSelectControl;

            // While Msi is null the change is ignored; the image is loaded later, when
            // MsiChangedCallback runs for the new Msi.
            if (control == null || control.Msi == null)
            {
                return;
            }

            control.LoadReloadIcon();
        }

        public ICommand ButtonClickCommand
        {
            get
            {
                // Created on first use and cached; it toggles the popup just as the button click
                // does.
                return buttonClickCommand ?? (buttonClickCommand = new Command((param) => ButtonBase_OnClick(null, null)));
            }
        }

        private void ButtonBase_OnClick(object sender, RoutedEventArgs e)
        {
            PopupControl.IsOpen = !PopupControl.IsOpen;
        }

        private void UIElement_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var image = e.Source as Image;

            // Only previews the clicked image; the Icon value itself is set by the selection
            // change handler, and nothing happens in read-only mode.
            if (image != null && Msi != null && !Msi.IsReadOnlyMode)
            {
                ImageSelect.Source = image.Source;
            }
        }

        private void SetNoIcon_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            ImageSelect.Source = NoIcon;
            // Setting Icon to null also runs IconChangedCallback, which shows NoIcon again through
            // LoadReloadIcon.
            Icon = null;
            PopupControl.IsOpen = false;
        }

        /// <summary>
        /// Returns an empty list until the lookup maps are loaded; otherwise it flattens the parts
        /// of every icon map entry into one list.
        /// </summary>
        private IEnumerable<IconPartItem> CreateIconsCollection()
        {
            if (Msi == null || !Msi.LookupMaps.IsLoaded)
            {
                return new List<IconPartItem>();
            }
            return new List<IconPartItem>(Msi.LookupMaps.IconMap.Values.SelectMany(item => item.Icons));
        }

        private void UpdateIcon(object sender, EventArgs eventArgs)
        {
            // Work is passed to dispatcherHelper so that ItemsSource and the image are updated
            // through the UI dispatcher.
            dispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                ListBoxImages.ItemsSource = CreateIconsCollection();
                LoadReloadIcon();
            });
        }

        private void UpdateList(object sender, EventArgs eventArgs)
        {

            dispatcherHelper.CheckBeginInvokeOnUI(() =>
            {
                ListBoxImages.ItemsSource = CreateIconsCollection();
                LoadReloadIcon();
            });
        }

        private void LoadReloadIcon()
        {
            // The icon file name is the key in IconMap, and IconIndex selects the part. For the
            // entry ("AppIcon", 2), the image of the part with index 2 under "AppIcon" is shown;
            // if either lookup fails, NoIcon is shown.
            if (!string.IsNullOrEmpty(Icon?.IconFile) && Msi != null)
            {
                IconMapItem iconItem;

                Msi.LookupMaps.IconMap.TryGetValue(Icon?.IconFile, out iconItem);
                ImageSelect.Source = iconItem?.Icons.FirstOrDefault(i => i.IconIndex == Icon?.IconIndex)?.IconImageSource ?? NoIcon;

                return;
            }

            ImageSelect.Source = NoIcon;
        }

        private void ListBoxImages_OnSelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (ListBoxImages.SelectedItems.Count > 0)
            {
                if (ListBoxImages.SelectedItems[0] is IconPartItem item)
                {

                    // Icon is set through the dispatcher, so the new value and its image refresh
                    // come after this handler returns.
                    dispatcherHelper.CheckBeginInvokeOnUI(() =>
                    {
                        Icon = new IconEntry(item.IconFile, item.IconIndex);
                    });
                }
            }
            // The popup closes even when the selection was cleared rather than made.
            PopupControl.IsOpen = false;
        }

        private void ExtractIcon_OnPreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                // Close popup precausiously
                PopupControl.IsOpen = false;
                // Select files with icons *.exe, *.dll, *.ico
                var fileDialog = new OpenFileDialog
                {
                    CheckFileExists = true,
                    Filter = "Icon Files|*.ico;*.exe;*.dll|Programs|*.exe|Libraries|*.dll|Icons|*.ico|All Files|*.*",
                    Title = "ImportIconSelectTitle".TranslateFromResource()
                };


                // Cancelling the file dialog leaves the icon unchanged.
                if (fileDialog.ShowDialog() != true)
                {
                    return;
                }

                // The window lists the icons found in the chosen file and writes the selected one
                // into the temporary icons folder of the Msi.
                var selectIconWindow = new SelectIconWindow(fileDialog.FileName, Msi.TempMsiIconsFolderPath);
                var viewModel = selectIconWindow.DataContext as SelectIconViewModel;
                selectIconWindow.ShowDialog();
                
                // Closing the window without a choice leaves nothing to import.
                if (viewModel == null || viewModel.SelectedImage == null || viewModel.SelectedIconPath == null)
                {
                    return;
                }

                var fileInfo = new System.IO.FileInfo(viewModel.SelectedIconPath);
                var iconName = ShortNamesHelper.MakeCorrectIdentifierForFileNameWithMaxStreamIdentifierLengthCheck(viewModel.SelectedImage.ImageName, "Icon", Msi);
                // The view model is disposed only after its icon path and image name have been
                // read.
                viewModel.Dispose();

                // The new row stores the file path and size, and Icon then points to it under the
                // generated name with index 0.
                var addedRow = TableHelper.AddRowToIconTable(Msi, iconName, fileInfo.FullName, fileInfo.Length);

                UndoRedoHelper.AddRowOperation(Msi, addedRow, true);
                Icon = new IconEntry(iconName, 0);
            }
            catch (Exception ex)
            {
                Logger.Log(LogLevel.Error, ex, "IconImportError".TranslateFromResource());

                Helper.ShowWindowInformation("ASMessageTitle".TranslateFromResource(), "CaTargetEditorOk".TranslateFromResource(),  "IconImportError".TranslateFromResource() , ErrorWindowWidth, ErrorWindowHeigth);
            }
        }
    }
}
