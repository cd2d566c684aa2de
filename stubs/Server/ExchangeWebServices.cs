// Stand-in for Exchange Web Services' FindItem call with a CalendarView over the user's calendar.
// Basic authentication with the user and password under "ews" in the data file; else 401.
using System;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Xml.Linq;

namespace StandIn.Server;

internal static class ExchangeWebServices
{
    private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
    private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
    private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";

    public static bool TryHandle(HttpListenerContext context, JsonElement data)
    {
        if (!context.Request.Url.AbsolutePath.EndsWith("/EWS/Exchange.asmx"))
            return false;
        var ews = data.GetProperty("ews");
        var credentials = $"{ews.GetProperty("user").GetString()}:{ews.GetProperty("password").GetString()}";
        if (context.Request.Headers["Authorization"] != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)))
        {
            context.Response.AddHeader("WWW-Authenticate", "Basic realm=\"EWS\"");
            StandInServer.Respond(context, 401, "text/plain", "401 Unauthorized");
            return true;
        }
        // Only the CalendarView's dates are read: the item shape, parent folder and
        // MaxEntriesReturned are ignored, so every match comes back with these fixed fields and
        // IncludesLastItemInRange true. Exchange returns the properties that the shape asks for
        // and stops at MaxEntriesReturned.
        var view = XDocument.Load(context.Request.InputStream).Descendants(Messages + "CalendarView").Single();
        var (from, to) = ((DateTime)view.Attribute("StartDate"), (DateTime)view.Attribute("EndDate"));
        var items = ews.GetProperty("items").EnumerateArray()
            .Where(item => Time(item, "start") < to && Time(item, "end") > from)
            .Select(item => new XElement(Types + "CalendarItem",
                new XElement(Types + "ItemId", new XAttribute("Id", item.GetProperty("id").GetString())),
                new XElement(Types + "Subject", item.GetProperty("subject").GetString()),
                item.TryGetProperty("categories", out var categories)
                    ? new XElement(Types + "Categories", categories.EnumerateArray().Select(c => new XElement(Types + "String", c.GetString())))
                    : null,
                new XElement(Types + "Start", Time(item, "start")),
                new XElement(Types + "End", Time(item, "end")),
                new XElement(Types + "IsAllDayEvent", item.TryGetProperty("isAllDay", out var allDay) && allDay.GetBoolean()),
                item.TryGetProperty("location", out var location) ? new XElement(Types + "Location", location.GetString()) : null))
            .ToArray();
        var response = new XElement(Soap + "Envelope", new XElement(Soap + "Body",
            new XElement(Messages + "FindItemResponse", new XElement(Messages + "ResponseMessages",
                new XElement(Messages + "FindItemResponseMessage", new XAttribute("ResponseClass", "Success"),
                    new XElement(Messages + "ResponseCode", "NoError"),
                    new XElement(Messages + "RootFolder", new XAttribute("TotalItemsInView", items.Length), new XAttribute("IncludesLastItemInRange", true),
                        new XElement(Types + "Items", items)))))));
        StandInServer.Respond(context, 200, "text/xml; charset=utf-8", response.ToString());
        return true;
    }

    private static DateTime Time(JsonElement item, string name) =>
        DateTime.Parse(item.GetProperty(name).GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
}
