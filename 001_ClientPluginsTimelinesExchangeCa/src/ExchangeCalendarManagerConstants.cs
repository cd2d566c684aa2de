/*
 * Holds a default update interval of 600 seconds, which is ten minutes.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class ExchangeCalendarManagerConstants
{
  public const int DefaultUpdateIntervalInSeconds = 600;
}
