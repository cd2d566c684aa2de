/*
 * Timeline subclass whose settings live in the base Properties dictionary under keys named like
 * the properties, so they are stored along with the timeline. Getters return the type's default
 * when a key is missing, for example null for AccessToken. The importer reads Username and
 * Password from the same dictionary. A non-null AccessToken sends it down the Office 365 path when
 * no credentials are set.
 */
using Finkit.ManicTime.Plugins.Timelines;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar;

public class ExchangeCalendarTimeline : Timeline
{
  public int Color
  {
    get { return GetPropertyValueOrDefault<int>("Color"); }
    set { Properties["Color"] = value; }
  }

  public string AccessToken
  {
    get { return GetPropertyValueOrDefault<string>("AccessToken"); }
    set { Properties["AccessToken"] = value; }
  }

  /// <summary>
  /// The token cache is held as an int array, not as bytes or a string.
  /// </summary>
  public int[] SerializedTokenCache
  {
    get { return GetPropertyValueOrDefault<int[]>("SerializedTokenCache"); }
    set { Properties["SerializedTokenCache"] = value; }
  }

  public string ValidUntilUtc
  {
    get { return GetPropertyValueOrDefault<string>("ValidUntilUtc"); }
    set { Properties["ValidUntilUtc"] = value; }
  }

  public string SerializedTokenCacheFormat
  {
    get { return GetPropertyValueOrDefault<string>("SerializedTokenCacheFormat"); }
    set { Properties["SerializedTokenCacheFormat"] = value; }
  }

  public string ExchangeCalendarId
  {
    get { return GetPropertyValueOrDefault<string>("ExchangeCalendarId"); }
    set { Properties["ExchangeCalendarId"] = value; }
  }

  /// <summary>
  /// All arguments pass straight to the base Timeline; this class adds no state beyond Properties.
  /// </summary>
  public ExchangeCalendarTimeline(TimelineType timelineType, string typeName, string genericTypeName, Func<Timeline, string> getDefaultDisplayName)
    : base(timelineType, typeName, genericTypeName, getDefaultDisplayName)
  {
  }
}
