// Stand-in for the host tracker's document API: what the tracker knows of the foreground window,
// the document a retriever names for it, and the retrievers' base, attribute and cache.
using System;
using System.Collections.Generic;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking
{
    public class ApplicationInfo
    {
        public string ProcessName { get; set; }

        public string WindowTitle { get; set; }

        public int? ProcessId { get; set; }

        public nint WindowHandle { get; set; }
    }

    public class DocumentInfo
    {
        public string DocumentName { get; set; }

        public string DocumentGroupName { get; set; }

        public string DocumentType { get; set; }
    }

    public interface IDocumentRetreiver
    {
        DocumentInfo GetDocument(ApplicationInfo application);
    }

    public enum DocumentCacheOption
    {
        None,
        WindowHandle,
        DocumentGroupName,
        PeriodicRun
    }

    /// <summary>How the tracker caches a retriever's answers, and where it asks it: lower CallOrder first.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class DocumentRetreiverAttribute : Attribute
    {
        public DocumentCacheOption DocumentCacheOption { get; set; }

        public int CallOrder { get; set; }
    }

    /// <summary>
    /// A document found for a window, valid for a minute and for the same process and window title
    /// (and, with the WindowHandle option, the same window).
    /// </summary>
    public class DocumentCache(ApplicationInfo application, DocumentInfo document, DocumentCacheOption option)
    {
        private static readonly TimeSpan MaxAge = TimeSpan.FromMinutes(1);
        private readonly DateTime _created = DateTime.UtcNow;

        public DocumentInfo Document { get; } = document;

        public bool IsUpToDate() => DateTime.UtcNow - _created < MaxAge;

        public bool IsMatch(ApplicationInfo other) =>
            other.ProcessName == application.ProcessName && other.WindowTitle == application.WindowTitle &&
            (option != DocumentCacheOption.WindowHandle || other.WindowHandle == application.WindowHandle);
    }
}

namespace ManicTime.Client.Tracker.Win.EventTracking.Publishers.ApplicationTracking.Handlers.DocumentTracking
{
    public abstract class DocumentRetreiverBase : IDocumentRetreiver
    {
        public DocumentInfo GetDocument(ApplicationInfo application) =>
            CheckForProcess(application) ? GetDocumentInfo(application) : null;

        protected abstract bool CheckForProcess(ApplicationInfo application);

        protected abstract DocumentInfo GetDocumentInfo(ApplicationInfo application);
    }
}
