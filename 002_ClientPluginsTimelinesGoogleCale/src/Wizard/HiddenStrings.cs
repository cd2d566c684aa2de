// The wizard's hidden strings and numbers: StringTable and DataTables look up values that the code
// keeps from its readers. Nothing here decodes them; each look-up throws, naming its id.
using System;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard;

internal static class StringTable
{
    public static string GetString(int id) => throw new NotSupportedException($"StringTable.GetString({id}) is a hidden string; it is not decoded.");
}

internal static class DataTables
{
    public static double GetDouble(int id) => throw new NotSupportedException($"DataTables.GetDouble({id}) is a hidden value; it is not decoded.");
}
