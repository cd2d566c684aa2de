/*
 * Parses the command line and runs one command against a PluginHost. "activities" prints what the
 * host fetches for a timeline over a date range, "dayview" prints the result of a day-view load
 * over the same range, and "document" prints the document the host reports for an application
 * window. The --data and --set options may appear anywhere; every other argument is positional.
 * Exit code 0 means success, 1 means a fetch or load failed, and 2 means bad usage.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Finkit.ManicTime.Plugins.Activities;
using ManicTime.Client.Tracker.EventTracking.Publishers.ApplicationTracking;

namespace Example;

public static class Program
{
    private const string Usage = """
        usage: Example [--data <folder>] [--set KEY=VALUE]... <command>
          activities <source type> <timeline.json> <from yyyy-MM-dd> [<to yyyy-MM-dd>]
          dayview <source type> <timeline.json> <from yyyy-MM-dd> [<to yyyy-MM-dd>]
          document <process> <window title> [<process id> [<window handle>]]
        """;

    public static int Main(string[] args)
    {
        // Default data folder, used unless --data is given.
        var dataDir = Path.Combine(Path.GetTempPath(), "plugin-host-data");
        var settings = new Dictionary<string, string>();
        var rest = new List<string>();
        for (var i = 0; i < args.Length; i++)
        {
            // An option takes the next argument only if there is one. A trailing --data, or a
            // --set whose next argument has no '=', is kept as a positional argument.
            if (args[i] == "--data" && i + 1 < args.Length)
                dataDir = Path.GetFullPath(args[++i]);
            else if (args[i] == "--set" && i + 1 < args.Length && args[i + 1].Contains('='))
            {
                // A count of 2 keeps later '=' in the value: "A=b=c" gives key A and value "b=c".
                // A repeated key keeps the last value.
                var setting = args[++i].Split('=', 2);
                settings[setting[0]] = setting[1];
            }
            else
                rest.Add(args[i]);
        }

        // document needs 3 positional arguments (command, process, title); the other commands need
        // 4 (command, source type, timeline file, from date).
        if (rest.Count < 3 || (rest[0] != "document" && rest.Count < 4))
        {
            Console.Error.WriteLine(Usage);
            return 2;
        }

        using var host = new PluginHost(dataDir, settings);
        switch (rest[0])
        {
            case "activities":
            case "dayview":
            {
                var timeline = host.CreateTimeline(rest[1], rest[2]);
                var from = DateTime.ParseExact(rest[3], "yyyy-MM-dd", CultureInfo.InvariantCulture);
                // Without a to date the range is the single from day.
                var to = rest.Count > 4 ? DateTime.ParseExact(rest[4], "yyyy-MM-dd", CultureInfo.InvariantCulture) : from;
                if (rest[0] == "activities")
                {
                    try
                    {
                        Print(host.GetActivities(timeline, from, to).ToArray());
                        return 0;
                    }
                    catch (Exception e)
                    {
                        // Reports the innermost exception's message rather than that of a wrapper.
                        Console.WriteLine($"failed: {e.GetBaseException().Message}");
                        return 1;
                    }
                }
                // The end passed is midnight after the to date, so the last day is loaded whole:
                // from D to D loads D 00:00 up to D+1 00:00. The returned map is indexed by this
                // timeline to get its result or error.
                var (result, error) = host.LoadDayView([timeline], from, to.AddDays(1))[timeline];
                if (error != null)
                {
                    Console.WriteLine($"failed: {error.Message}");
                    return 1;
                }
                Print(result.Activities);
                return 0;
            }
            case "document":
            {
                // Process id and window handle default to 1 when omitted.
                var document = host.GetDocument(new ApplicationInfo
                {
                    ProcessName = rest[1],
                    WindowTitle = rest[2],
                    ProcessId = rest.Count > 3 ? int.Parse(rest[3]) : 1,
                    WindowHandle = rest.Count > 4 ? nint.Parse(rest[4]) : 1
                });
                Console.WriteLine(document == null
                    ? "no document"
                    : $"{document.DocumentName}\t{document.DocumentGroupName}\t{document.DocumentType}");
                return 0;
            }
            default:
                Console.Error.WriteLine(Usage);
                return 2;
        }
    }

    private static void Print(IEnumerable<Activity> activities)
    {
        // Printed in start order, in local time; the group column is blank for an activity without
        // a group.
        foreach (var activity in activities.OrderBy(a => a.StartTime))
            Console.WriteLine($"{activity.StartTime.LocalDateTime:yyyy-MM-dd HH:mm}\t{activity.EndTime.LocalDateTime:yyyy-MM-dd HH:mm}\t{activity.Group?.DisplayName}\t{activity.DisplayName}");
    }
}
