/*
 * Extracts every icon from the file at FilePath into IconsCollections on a background task,
 * announcing the start and the finish through Messenger with ExtractIconsEventArgs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using VALVINEX.Common.Logging;
using MSIGeneratorWPF.Events;
using System.Threading.Tasks;
using System.Threading;
using TAFactory.IconPack;

namespace MSIGeneratorWPF.BAL.DataModels
{
	public class SelectIconModel
	{
		public List<Icon> IconsCollections { get; private set; }

		public string FilePath { get; set; }

		public SelectIconModel()
		{
			IconsCollections = new List<Icon>();
		}

		/// <summary>
		/// The continuation runs on the caller's synchronization context, so the finished message
		/// is sent there. Faults are logged one inner exception at a time, and a token cancelled
		/// before the task starts skips the extraction.
		/// </summary>
		public void ExtractIcons(CancellationToken token)
		{
			Messenger.Default.Send(new ExtractIconsEventArgs(true));
			IconsCollections.Clear();
			Task.Factory.StartNew(ProcessIcon, token).ContinueWith(
				 t =>
				 {
					 if (t.IsFaulted)
					 {
						 foreach (var error in t.Exception.InnerExceptions)
						 {
							 Logger.Log(LogLevel.EXCEPTION, error.Message);
						 }
					 }
					 Messenger.Default.Send(new ExtractIconsEventArgs(false));
				 }, TaskScheduler.FromCurrentSynchronizationContext());
		}

		private void ProcessIcon()
		{
			// Icons are added to the shared list from the worker thread, so readers should wait
			// for the finished message.
			IconHelper.ExtractAllIcons(FilePath).ForEach(icon => IconsCollections.Add(icon));
		}
	}
}
