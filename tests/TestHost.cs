/*
 * Wraps a PluginHost over a new temporary data folder. Start creates the host with optional
 * settings, Document asks it for the document of a window, and Dispose disposes the host and then
 * deletes the folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Example;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Tests;

/// <summary>A plug-in host, loaded as the example loads it, over a data folder of its own.</summary>
public sealed class TestHost : IDisposable
{
    /// <summary>
    /// Each TestHost gets a new folder whose name starts with plugin-test-.
    /// </summary>
    public string DataDir { get; } = Directory.CreateTempSubdirectory("plugin-test-").FullName;

    public PluginHost Host { get; private set; }

    public TestHost Start(Dictionary<string, string> settings = null)
    {
        // Null settings become an empty dictionary.
        Host = new PluginHost(DataDir, settings ?? new Dictionary<string, string>());
        return this;
    }

    public DocumentInfo Document(string process, string title, nint windowHandle = 1) =>
        Host.GetDocument(new ApplicationInfo { ProcessName = process, WindowTitle = title, ProcessId = 1, WindowHandle = windowHandle });

    public void Dispose()
    {
        // Host is null if Start never ran; the folder is deleted recursively, after the host.
        Host?.Dispose();
        Directory.Delete(DataDir, true);
    }
}
