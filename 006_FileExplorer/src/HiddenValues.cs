// The plug-in's hidden values: ResourceArrays and StringUtil look up numbers and strings that the
// code keeps from its readers. Nothing here decodes them; each look-up throws, naming its id.
using System;

internal static class ResourceArrays
{
	public static int GetInt(int id) => throw new NotSupportedException($"ResourceArrays.GetInt({id}) is a hidden value; it is not decoded.");
}

internal static class StringUtil
{
	public static string GetString(int id) => throw new NotSupportedException($"StringUtil.GetString({id}) is a hidden string; it is not decoded.");
}
