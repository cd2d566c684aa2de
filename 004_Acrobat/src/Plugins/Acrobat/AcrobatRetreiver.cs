using System;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;
using ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking;
using Finkit.ManicTime.Shared.Logging;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

/// <summary>
/// Contains code for file detection in Adobe Acrobat Pro and Acrobat Reader for Windows
/// For reference please refer to: http://partners.adobe.com/public/developer/en/acrobat/DesktopConnectorSDK_Dev_1.pdf
/// </summary>

namespace Plugins.Acrobat
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.DocumentGroupName)]
    public class AcrobatRetreiver : DocumentRetreiverBase
    {
        /// <summary>
        /// Title of the last handled window
        /// </summary>
        private string _lastWindowTitle;
        
        /// <summary>
        /// The document information collected when processing the last window
        /// </summary>
        private DocumentInfo _lastDocumentInfo;

        /// <summary>
        /// Checks if the active process is an Acrobat instance
        /// </summary>
        /// <param name="application">Application info containing the process name</param>
        /// <returns>True if the instance's process is Acrobat.exe</returns>
        protected override bool CheckForProcess(ApplicationInfo application)
        {
            return string.Equals(
                application.ProcessName, 
                "Acrobat", 
                StringComparison.CurrentCultureIgnoreCase);
        }

        /// <summary>
        /// Gets the document info for current application
        /// </summary>
        /// <param name="application">ApplicationInfo provided automatically</param>
        /// <returns>DocumentInfo for the current process</returns>
        protected override DocumentInfo GetDocumentInfo(ApplicationInfo application)
        {
            if (_lastWindowTitle == application.WindowTitle)
            {
                return _lastDocumentInfo;
            }

            _lastDocumentInfo = ExtractDocumentInfo();
            _lastWindowTitle = application.WindowTitle;
            return _lastDocumentInfo;
        }

        /// <summary>
        /// Extracts the document information from the active instance of Adobe Acrobat using COM
        /// </summary>
        /// <returns>DocumentInfo with the path of the opened file and it's name</returns>
        private DocumentInfo ExtractDocumentInfo()
        {
            object oAcroApp = null,
                oAcroAVDoc = null,
                oAcroPDDoc = null,
                oPath = null,
                path = null;

            try
            {
                oAcroApp = Activator.CreateInstance(Type.GetTypeFromProgID("AcroExch.App"));
                oAcroAVDoc = InvokeMember(
                    oAcroApp, 
                    "GetActiveDoc", 
                    BindingFlags.InvokeMethod);

                // No document is active in the current Acrobat window
                if (oAcroAVDoc == null) 
                {
                    ApplicationLog.WriteInfo("No active Acrobat document");
                    return null;
                }

                // Extracting path string from document using COM
                oAcroPDDoc = InvokeMember(oAcroAVDoc, "GetPDDoc",
                    BindingFlags.InvokeMethod);

                oPath = InvokeMember(oAcroPDDoc, "GetPath", 
                    BindingFlags.InvokeMethod);
                path = InvokeMember(oPath, "get", BindingFlags.GetProperty);

                if (path != null)
                {
                    var document = path.ToString();

                    // Fixing path for Adobe's file:\\ locator scheme
                    if (document.StartsWith(@"/\"))
                    {
                        document = document.Substring(1, 1) + ":" + 
                            document.Substring(2);
                        document = document.Replace('/', '\\');

                        return new DocumentInfo
                        {
                            DocumentGroupName = Path.GetFileName(document),
                            DocumentName = document,
                            DocumentType = "PDF File"
                        };
                    }
                }
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
            finally
            {
                if (oPath != null)
                {
                    Marshal.ReleaseComObject(oPath);
                }
                if (oAcroPDDoc != null)
                {
                    Marshal.ReleaseComObject(oAcroPDDoc);
                }
                if (oAcroAVDoc != null)
                {
                    Marshal.ReleaseComObject(oAcroAVDoc);
                }
                if (oAcroApp != null)
                {
                    Marshal.ReleaseComObject(oAcroApp);
                }
            }

            return null;
        }

        /// <summary>
        /// Helper method which invokes a member of a COM object
        /// </summary>
        /// <param name="obj">Object which the member will be Invoked from</param>
        /// <param name="member">Name of the member</param>
        /// <param name="flags">BindingFlags used to invoke the member</param>
        /// <param name="subject">Argument array, not used if null</param>
        /// <returns>Invoked member type depends on usage</returns>
        static private object InvokeMember(object obj, string member, BindingFlags flags, params object[] subject)
        {
            return obj.GetType().InvokeMember(member, flags, null, obj, subject);
        }
    }
}
