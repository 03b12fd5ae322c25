/*
 * Backs a dialog that shows the icons inside an icon, program or library file and lets the user
 * choose one. Browse or Load starts ExtractIcons, which clears the selection and hands the model a
 * new cancellation token. The model reports progress through ExtractIconsEventArgs messages, and
 * Update uses them to refresh the busy flag and the frame list. Ok copies the chosen icon into
 * SelectedIcon, then Closed cancels extraction and closes the form.
 */
using MSIGeneratorWPF.BAL.DataModels;
using MSIGeneratorWPF.Events;
using MSIGeneratorWPF.Helpers;
using System.Collections.ObjectModel;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Windows.Media;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Configurations;
using GalaSoft.MvvmLight.Messaging;
using VALVINEX.Common.UI.Core;
using Microsoft.Win32;

namespace MSIGeneratorWPF.BAL.Wrappers
{
  public class SelectIconWrapper : BasicWrapper
  {
    private CancellationTokenSource cancellationTokenSource;
    private SelectIconModel model;
    /// <summary>
    /// Selection index meaning that no frame is chosen.
    /// </summary>
    private const int CancelChangeNumb = -1;
    private int selectedFrameIndex;

    public SelectIconWrapper()
    {
      model = new SelectIconModel();
      // The default messenger delivers extraction messages for this instance to Update.
      Messenger.Default.Register<ExtractIconsEventArgs>(this, Update);
    }

    public BaseCommand BrowseCommand => new BaseCommand(args => Browse(args));

    public BaseCommand ClosedCommand => new BaseCommand(args => Closed(args));

    public string FilePath
    {
      get => model.FilePath;
      set
      {
        model.FilePath = value;
        OnPropertyChanged("FilePath");
      }
    }

    /// <summary>
    /// Rebuilt on every get, converting each icon in the model into a bitmap frame for display.
    /// </summary>
    public ObservableCollection<ImageSource> FramesCollection => new ObservableCollection<ImageSource>(model.IconsCollections.Select(x => ImagesHelper.FromIconToBitmapFrame(x)));

    public bool IsProcessRunning { get; set; }

    public BaseCommand LoadCommand => new BaseCommand(args => Load(args));

    public BaseCommand OkCommand => new BaseCommand(args => Ok(args));

    public int SelectedFrameIndex
    {
      get => selectedFrameIndex;
      set
      {
        selectedFrameIndex = value;
        OnPropertyChanged("SelectedFrameIndex");
      }
    }

    public Icon SelectedIcon { get; private set; }

    public void ExtractIcons()
    {
      // Cleared first so that the old index does not refer into the new icon set.
      SelectedFrameIndex = CancelChangeNumb;
      cancellationTokenSource = new CancellationTokenSource();
      model.ExtractIcons(cancellationTokenSource.Token);
    }

    private void Browse(object args)
    {
      var openFileDialog = new OpenFileDialog
      {
        CheckFileExists = true,
        InitialDirectory = GeneralConfiguration.DiffFileLocation,
        Filter = "Icon Files|*.ico;*.exe;*.dll|Programs|*.exe|Libraries|*.dll|Icons|*.ico|All Files|*.*",
        Title = Messages.GetText("FILE_ICON_BROWSE")
      };

      // A cancelled dialog leaves the path and the icons as they were.
      if (openFileDialog.ShowDialog() != true)
        return;

      FilePath = openFileDialog.FileName;

      ExtractIcons();
    }

    private void Closed(object args)
    {
      cancellationTokenSource.Cancel();
      Pools.Close(FormName.SelectIcon);
    }

    private void Load(object args)
    {
      ExtractIcons();
    }

    private void Ok(object args)
    {
      // With no frame chosen, SelectedIcon keeps its earlier value, which may be null.
      if (SelectedFrameIndex != CancelChangeNumb)
        SelectedIcon = model.IconsCollections.ElementAt(SelectedFrameIndex);

      Closed(null);
    }

    private void Update(ExtractIconsEventArgs eventArgs)
    {
      // The payload tells whether extraction is still running; the frame list is re-read on each
      // message.
      IsProcessRunning = eventArgs.Payload;

      OnPropertyChanged("IsProcessRunning");
      OnPropertyChanged("FramesCollection");
    }
  }
}
