/*
 * Raises Changed when one file is changed, created, deleted or renamed, or when its folder is
 * renamed while holding the file. Both watchers are rooted at the file's grandparent folder,
 * including subfolders. Nothing is watched until Start runs. Start logs setup failures instead of
 * throwing them.
 */
using System;
using System.IO;

namespace Plugins.CustomTitle
{
	using Finkit.ManicTime.Shared.Logging;

	public class CustomTitleFileWatcher
	{
		private readonly object syncRoot = new object();
		private FileSystemWatcher watcher;
		private FileSystemWatcher parentWatcher;
		private readonly string path;
		private readonly string fileName;
		private readonly string directory;
		private readonly string parentDirectory;

		public event EventHandler Changed = delegate { };

		/// <summary>
		/// Example: path C:\a\b\x.txt gives fileName x.txt, directory C:\a\b and parentDirectory
		/// C:\a, which is the root both watchers use.
		/// </summary>
		public CustomTitleFileWatcher(string path)
		{
			this.path = path;
			fileName = Path.GetFileName(path);
			directory = Path.GetDirectoryName(path);
			parentDirectory = Path.GetDirectoryName(directory);
		}

		public void Start()
		{
			lock (syncRoot)
			{
				// Stop takes the same lock again, which the reentrant lock allows, so a repeated
				// Start replaces both watchers.
				Stop();
				try
				{
					watcher = new FileSystemWatcher(parentDirectory, fileName);
					watcher.Changed += watcher_Changed;
					watcher.Renamed += watcher_Changed;
					watcher.Created += watcher_Changed;
					watcher.Deleted += watcher_Changed;
					watcher.IncludeSubdirectories = true;
					watcher.EnableRaisingEvents = true;
					parentWatcher = new FileSystemWatcher(parentDirectory);
					parentWatcher.Renamed += parentWatcher_Renamed;
					parentWatcher.IncludeSubdirectories = true;
					parentWatcher.EnableRaisingEvents = true;
				}
				catch (Exception ex)
				{
					ApplicationLog.WriteError(ex);
				}
			}
		}

		public void Stop()
		{
			lock (syncRoot)
			{
				if (watcher != null)
				{
					watcher.EnableRaisingEvents = false;
					watcher.Changed -= watcher_Changed;
					watcher.Renamed -= watcher_Changed;
					watcher.Dispose();
					watcher.Deleted -= watcher_Changed;
					watcher.Created -= watcher_Changed;
					watcher = null;
				}
				if (parentWatcher != null)
				{
					parentWatcher.EnableRaisingEvents = false;
					parentWatcher.Renamed -= parentWatcher_Renamed;
					parentWatcher.Dispose();
					parentWatcher = null;
				}
			}
		}

		private void watcher_Changed(object sender, FileSystemEventArgs e)
		{
			lock (syncRoot)
			{
				// Events already queued when Stop clears the field are dropped here.
				if (watcher == null)
					return;
			}
			// The file-name filter also matches files of the same name in other subfolders, such
			// as C:\a\c\x.txt, so only the exact path passes.
			if (string.Compare(e.FullPath, path, StringComparison.InvariantCultureIgnoreCase) == 0)
				OnChanged();
		}

		private void parentWatcher_Renamed(object sender, RenamedEventArgs e)
		{
			// Fires when the folder is renamed away from or back to its name while the file exists
			// at the new location, or when the file itself is renamed away.
			if (string.Compare(e.OldFullPath, directory, StringComparison.InvariantCultureIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, fileName)) || string.Compare(e.FullPath, directory, StringComparison.InvariantCultureIgnoreCase) == 0 && File.Exists(Path.Combine(e.FullPath, fileName)) || string.Compare(e.OldFullPath, path, StringComparison.InvariantCultureIgnoreCase) == 0)
				OnChanged();
		}

		private void OnChanged()
		{
			Changed(this, EventArgs.Empty);
		}
	}
}
