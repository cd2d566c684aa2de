/*
 * Hooks into the host's document tracking for explorer processes. It walks the Shell's open
 * windows through late-bound COM calls, picks the window whose handle matches the foreground
 * application's, and reports that window's folder path as the document and the folder's own name
 * as its group. Errors are logged and give null, and the window and Shell objects are released in
 * finally blocks.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using Finkit.ManicTime.Shared.Logging;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;

namespace Plugins.FileExplorer
{
	/// <summary>
	/// Names the folder that the foreground File Explorer window shows, found in the Shell's list of
	/// open windows by the window's handle.
	/// </summary>
	[DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.None)]
	public class FileExplorerRetriever : DocumentRetreiverBase
	{
		protected override bool CheckForProcess(ApplicationInfo application)
		{
			// Matches "explorer" in any letter case.
			return string.Equals(application.ProcessName, "explorer", StringComparison.CurrentCultureIgnoreCase);
		}

		protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
		{
			object shell = null, windows = null;
			try
			{
				shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application"));
				windows = InvokeMember(shell, "Windows", BindingFlags.InvokeMethod);
				// Count, Item and the later members are reached by reflection on the COM objects,
				// without interop types.
				int count = (int)InvokeMember(windows, "Count", BindingFlags.GetProperty);
				for (int i = 0; i < count; i++)
				{
					object window = InvokeMember(windows, "Item", BindingFlags.InvokeMethod, i);
					if (window == null)
						continue;
					try
					{
						// HWND is widened to long before the comparison. Windows that do not match
						// are skipped, and the finally block still releases them.
						if (Convert.ToInt64(InvokeMember(window, "HWND", BindingFlags.GetProperty)) != application.WindowHandle)
							continue;

						object document = InvokeMember(window, "Document", BindingFlags.GetProperty);
						object folder = InvokeMember(document, "Folder", BindingFlags.GetProperty);
						object self = InvokeMember(folder, "Self", BindingFlags.GetProperty);
						string path = (string)InvokeMember(self, "Path", BindingFlags.GetProperty);
						// A window whose folder has no file-system path gives null, and no further
						// windows are checked.
						if (string.IsNullOrEmpty(path))
							return null;

						// The group is the last path segment; for example, C:\Work\Notes gives
						// Notes, while a drive root such as C:\ gives the root itself.
						return new DocumentInfo
						{
							DocumentGroupName = new DirectoryInfo(path).Name,
							DocumentName = path,
							DocumentType = "Folder"
						};
					}
					finally
					{
						Marshal.ReleaseComObject(window);
					}
				}
			}
			catch (Exception e)
			{
				ApplicationLog.WriteError(e);
			}
			finally
			{
				if (windows != null)
					Marshal.ReleaseComObject(windows);
				if (shell != null)
					Marshal.ReleaseComObject(shell);
			}

			return null;
		}

		/// <summary>
		/// A late-bound call on the object's runtime type; a null obj throws, and the outer catch
		/// logs it.
		/// </summary>
		private static object InvokeMember(object obj, string member, BindingFlags flags, params object[] args)
		{
			return obj.GetType().InvokeMember(member, flags, null, obj, args);
		}
	}
}
