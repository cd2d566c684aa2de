/*
 * Holds the application client identifier, redirect address and permission scopes used for
 * Microsoft Graph sign-in.
 */
namespace ClientPlugins.Timelines.ExchangeCalendar;

public static class AuthenticationConstants
{
  public const string ClientId = "YOUR_CLIENT_ID";
  public const string RedirectUri = "http://localhost";
  public static string[] GraphScopes = {"User.Read", "Calendars.Read", "Settings.Read", "MailboxSettings.Read"};
}
