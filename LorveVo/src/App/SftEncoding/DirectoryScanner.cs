/*
 * Walks a directory tree depth-first, passing each file that the file filter accepts to
 * subscribers as events, optionally limited to subdirectories the directory filter accepts. Every
 * event handler can stop the walk: after each callback the scanner copies a flag from the event
 * args into the shared alive field, and each loop checks it. An error is rethrown unless an error
 * handler is subscribed.
 */
using System;
namespace App.SftEncoding {
	internal sealed class DirectoryScanner {
		public DirectoryScannedHandler DirectoryScanned;
		public FileFoundHandler FileFound;
		public DirectoryFoundHandler DirectoryFound;
		public ErrorOccurredHandler ErrorOccurred;
		public DirectoryErrorHandler DirectoryErrorOccurred;
		private IPathFilter fileFilter;
		private IPathFilter directoryFilter;
		/// <summary>
		/// One flag for the whole recursive walk, so a stop in a deep subdirectory also ends
		/// scanning of its parents and their siblings.
		/// </summary>
		private bool alive;

		public DirectoryScanner(string filePattern){
			this.fileFilter = new PatternFilter(filePattern);
		}
		public DirectoryScanner(string filePattern, string directoryPattern){
			this.fileFilter = new PatternFilter(filePattern);
			this.directoryFilter = new PatternFilter(directoryPattern);
		}
		public DirectoryScanner(IPathFilter filter){
			this.fileFilter = filter;
		}
		public DirectoryScanner(IPathFilter filter, IPathFilter subdirectoryFilter){
			this.fileFilter = filter;
			this.directoryFilter = subdirectoryFilter;
		}
		/// <summary>
		/// Returns false when nobody is subscribed, which makes the caller rethrow; otherwise the
		/// handler's args decide whether scanning goes on.
		/// </summary>
		private bool OnErrorOccurred(string directory, System.Exception exception){
			bool handled = false;
			ErrorOccurredHandler handler;
			if((handler = ErrorOccurred) != null){
				CharDataTable args = new CharDataTable(directory, exception);
				handler(this, args);
				alive = args.Ⴗ;
				handled = true;
			}
			return handled;
		}
		private bool OnDirectoryErrorOccurred(string file, System.Exception exception){
			bool handled = false;
			DirectoryErrorHandler handler;
			if((handler = DirectoryErrorOccurred) != null){
				CharDataTable args = new CharDataTable(file, exception);
				DirectoryErrorOccurred(this, args);
				alive = args.Ⴗ;
				handled = true;
			}
			return handled;
		}
		private void OnFileFound(string file){
			FileFoundHandler handler;
			if((handler = FileFound) != null){
				PathEventArgs args = new PathEventArgs(file);
				FileFound(this, args);
				alive = args.Ⴍ;
			}
		}
		private void OnDirectoryScanned(string directory, bool hasMatchingFiles){
			DirectoryScannedHandler handler;
			if((handler = DirectoryScanned) != null){
				DirectoryEventArgs args = new DirectoryEventArgs(directory, hasMatchingFiles);
				handler(this, args);
				alive = args.Ⴍ;
			}
		}
		/// <summary>
		/// Sets alive to true before scanning so a stop from an earlier walk does not end this one
		/// at once; the scan runs on the caller's thread.
		/// </summary>
		public void Abort(string directory, bool recurse){
			alive = true;
			ScanDirectory(directory, recurse);
		}
		private void ScanDirectory(string directory, bool recurse){
			try{
				string[] files = System.IO.Directory.GetFiles(directory);
				bool hasMatches = false;
				// Rejected paths are set to null in place, so the second pass skips them without
				// running the filter again.
				for(int i = 0; i < files.Length; i++){
					if(fileFilter.Matches(files[i]) == false){
						files[i] = null;
					}
					else{
						hasMatches = true;
					}
				}
				// Raised even when nothing matched, and before any file event, so a handler can
				// skip the directory's files.
				OnDirectoryScanned(directory, hasMatches);
				if(alive && hasMatches){
					for(int i = 0; i < files.Length; i++){
						string file = files[i];
						try{
							if(file != null){
								OnFileFound(file);
								if(alive == false){
									break;
								}
							}
						}
						catch(System.Exception ex){
							// With no file-error subscriber the rethrow reaches the outer catch,
							// which passes it to ErrorOccurred for this directory.
							if(OnDirectoryErrorOccurred(file, ex) == false){
								throw;
							}
							if(alive == false){
								break;
							}
						}
					}
				}
			}
			catch(System.Exception ex){
				if(OnErrorOccurred(directory, ex) == false){
					throw;
				}
			}
			// Still runs after a handled listing error, so subdirectories are tried if the handler
			// left alive set.
			if(alive && recurse){
				try{
					string[] directories = System.IO.Directory.GetDirectories(directory);
					for(int i = 0; i < directories.Length; i++){
						string subdirectory = directories[i];
						// A null directory filter accepts every subdirectory.
						if(directoryFilter == null || directoryFilter.Matches(subdirectory)){
							ScanDirectory(subdirectory, true);
							if(alive == false){
								break;
							}
						}
					}
				}
				catch(System.Exception ex){
					if(OnErrorOccurred(directory, ex) == false){
						throw;
					}
				}
			}
		}
	}
}
