/*
 * Keeps one resolved document for the current window and counts failed jump list lookups.
 * GetOrClearFromCache returns the stored document only while the window handle is unchanged and
 * the base cache reports it up to date and matching. Any mismatch drops the document and resets
 * the retry count.
 */
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Plugins.CustomTitle;

public class RecentFileCache
{
    private WindowDocumentCache? _cache;
    public int _retryCount = 0;

    public void Cache(ApplicationInfo applicationInfo, DocumentInfo documentInfo)
    {
        _cache = new WindowDocumentCache(applicationInfo, documentInfo, DocumentCacheOption.WindowHandle);
    }

    public DocumentInfo? GetOrClearFromCache(ApplicationInfo applicationInfo)
    {
        if (_cache == null)
            return null;

        if (_cache.IsMatchingApplication(applicationInfo))
            return _cache.Document;

        _cache = null;
        _retryCount = 0;

        return null;
    }

    /// <summary>
    /// Each counting call also clears the cached document, and the result turns true from the
    /// eighth counting call on; passing false only reads the current state.
    /// </summary>
    public bool CheckJumpListFileRetryExceeded(bool incrementCounter = true)
    {
        if (incrementCounter)
        {
            _cache = null;
            _retryCount++;
        }

        return _retryCount > 7;
    }

    internal class WindowDocumentCache : DocumentCache
    {
        public nint WindowHandle { get; set; }

        public WindowDocumentCache(ApplicationInfo info, DocumentInfo document, DocumentCacheOption option) : base(info,
            document, option)
        {
            WindowHandle = info.WindowHandle;
        }

        public bool IsMatchingApplication(ApplicationInfo info)
        {
            return IsUpToDate() && info.WindowHandle.Equals(WindowHandle) && IsMatch(info);
        }
    }
}
