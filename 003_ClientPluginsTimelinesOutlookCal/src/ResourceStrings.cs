// The importer's hidden strings: ResourceStrings looks up strings that the code keeps from its
// readers. Nothing here decodes them; each look-up throws, naming its id.
using System;

namespace ClientPlugins.Timelines.OutlookCalendar;

internal static class ResourceStrings
{
    public static string LookupString(int id) => throw new NotSupportedException($"ResourceStrings.LookupString({id}) is a hidden string; it is not decoded.");
}
