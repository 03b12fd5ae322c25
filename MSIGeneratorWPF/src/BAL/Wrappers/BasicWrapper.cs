/*
 * Base class for WPF view-model wrappers that raises PropertyChanged notifications in several
 * forms and ties IsEnabled to whether the shared background worker is idle. It also pulls the
 * first dropped file path out of drag data. It opens web, mail or local file targets through the
 * shell, but only after CheckUri accepts them. ShowUrl relies on CheckUri, which may rewrite a
 * relative path into an absolute one before launch.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Linq.Expressions;
using System.Windows;
using BusinessLayer.Common.Utils;
using VALVINEX.Common.Logging;
using VALVINEX.Common.MessageBox;
using VALVINEX.Common.UI.Core;
using ZetaLongPaths;

namespace MSIGeneratorWPF.BAL.Wrappers
{
  public class BasicWrapper : INotifyPropertyChanged
  {
    public event PropertyChangedEventHandler PropertyChanged;

    public bool IsEnabled
    {
      // Returns false when no worker exists, and true only while the worker is idle.
      get { return Pools.BackgroundWorker != null && !Pools.BackgroundWorker.IsBusy; }
      set
      {
        // The assigned value is ignored; setting this only tells bindings to re-read the getter.
        OnPropertyChanged(new PropertyChangedEventArgs("IsEnabled"));
      }
    }

    public string BaseDragFunctionality(object args)
    {
      var eArgs = args as DragEventArgs;
      if (eArgs == null)
      {
        return string.Empty;
      }

      var dataObject = eArgs.Data;
      string[] dragDataFormats = dataObject.GetFormats();
      string[] paths = new string[] { };
      // Only the FileDrop format is read. If it is absent, paths stays empty and FirstOrDefault
      // returns null, not string.Empty.
      foreach (string dragDataFormat in dragDataFormats)
      {
        if (dragDataFormat.Equals(DataFormats.FileDrop))
        {
          paths = (string[])dataObject.GetData(DataFormats.FileDrop);
        }
      }
      return paths.FirstOrDefault();
    }

    public bool CheckUri(ref string url)
    {
      if (string.IsNullOrEmpty(url))
      {
        return false;
      }

      // Web and mailto links pass without checks. Anything else is resolved against the
      // application base directory and must exist as a file or directory.
      if (!url.StartsWith("http://") && !url.StartsWith("https://") && !url.StartsWith("mailto:"))
      {
        url = PathUtils.NormilizePath(url, string.Empty, AppDomain.CurrentDomain.BaseDirectory);
        if (!ZlpIOHelper.FileExists(url) && !ZlpIOHelper.DirectoryExists(url))
        {
          return false;
        }
      }
      return true;
    }

    public void OnPropertyChanged(PropertyChangedEventArgs e)
    {
      if (PropertyChanged != null)
      {
        PropertyChanged(this, e);
      }
    }

    protected void OnPropertyChanged<T>(Expression<Func<T>> propertyExpression)
    {
      var handler = PropertyChanged;
      if (handler != null)
      {
        handler.Raise(propertyExpression);
      }
    }

    public void OnPropertyChanged(string propertyName)
    {
      if (PropertyChanged != null)
      {
        PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
      }
    }

    public void OnPropertyChanged(object sourse, string propertyName)
    {
      if (PropertyChanged != null)
      {
        PropertyChanged(sourse, new PropertyChangedEventArgs(propertyName));
      }
    }

    /// <summary>
    /// Empty hook that subclasses override to save their state.
    /// </summary>
    public virtual void Persist()
    {
    }

    public void ShowUrl(string url)
    {
      if (!CheckUri(ref url))
      {
        return;
      }

      // UseShellExecute lets the OS choose the handler for the URL or document.
      var psi = new ProcessStartInfo(url) { UseShellExecute = true };
      try
      {
        var process = Process.Start(psi);
        if (process != null)
        {
          // Close only releases the process handle; the launched program keeps running.
          process.Close();
        }
      }
      catch (Win32Exception ex)
      {
        Logger.Log(LogLevel.Errors, ex, ex.Message);
        ValvinexMessageBox.Show("Install application", ex.Message + "\n" + url, ValvinexMessageBoxImage.ERROR);
      }
    }
  }
}
