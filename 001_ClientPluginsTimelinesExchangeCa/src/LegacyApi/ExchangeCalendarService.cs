/*
 * Fetches the calendar items between two times in one blocking SOAP round trip. It builds a
 * FindItem request, posts it with the user's credentials, and maps each CalendarItem element of
 * the reply onto a CalendarItemType. The HttpClient is static, so all calls share it; no other
 * state is kept between calls.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using Exchange365WS;

namespace ClientPlugins.Timelines.ExchangeCalendar.LegacyApi
{
    /// <summary>Reads a calendar through Exchange Web Services (EWS_URL) with basic authentication.</summary>
    public static class ExchangeCalendarService
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Types = "http://schemas.microsoft.com/exchange/services/2006/types";
        private static readonly XNamespace Messages = "http://schemas.microsoft.com/exchange/services/2006/messages";
        private static readonly HttpClient HttpClient = new();

        public static IEnumerable<CalendarItemType> GetCalendarItems(string user, string password, DateTime from, DateTime to)
        {
            // The request is a shallow FindItem with all properties over a calendar view of the
            // distinguished calendar folder, and a calendar view returns recurring series as
            // single occurrences. Both bounds are written as UTC, so a Local or Unspecified
            // DateTime is first converted from local time.
            var findItem = new XElement(Soap + "Envelope",
                new XAttribute(XNamespace.Xmlns + "soap", Soap), new XAttribute(XNamespace.Xmlns + "t", Types), new XAttribute(XNamespace.Xmlns + "m", Messages),
                new XElement(Soap + "Header", new XElement(Types + "RequestServerVersion", new XAttribute("Version", "Exchange2013"))),
                new XElement(Soap + "Body",
                    new XElement(Messages + "FindItem", new XAttribute("Traversal", "Shallow"),
                        new XElement(Messages + "ItemShape", new XElement(Types + "BaseShape", "AllProperties")),
                        new XElement(Messages + "CalendarView",
                            new XAttribute("StartDate", XmlConvert.ToString(from, XmlDateTimeSerializationMode.Utc)),
                            new XAttribute("EndDate", XmlConvert.ToString(to, XmlDateTimeSerializationMode.Utc))),
                        new XElement(Messages + "ParentFolderIds", new XElement(Types + "DistinguishedFolderId", new XAttribute("Id", "calendar"))))));

            using var request = new HttpRequestMessage(HttpMethod.Post, Environment.GetEnvironmentVariable("EWS_URL") ?? "https://outlook.office365.com/EWS/Exchange.asmx");
            // Basic authentication: user and password are joined by a colon, encoded as UTF-8 and
            // then Base64.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{user}:{password}")));
            request.Content = new StringContent(findItem.ToString(), Encoding.UTF8, "text/xml");
            // Send blocks the calling thread until the reply arrives.
            using var response = HttpClient.Send(request);
            // A non-success status throws HttpRequestException before the body is read.
            response.EnsureSuccessStatusCode();
            var body = XDocument.Load(response.Content.ReadAsStream());

            // Items are found anywhere under the reply. A missing ItemId, Subject, Location or
            // Categories becomes null, and a missing IsAllDayEvent becomes false, but the DateTime
            // casts throw if Start or End is absent. ToList runs the mapping inside this call.
            return body.Descendants(Types + "CalendarItem").Select(item => new CalendarItemType
            {
                ItemId = new ItemIdType { Id = (string)item.Element(Types + "ItemId")?.Attribute("Id") },
                Subject = (string)item.Element(Types + "Subject"),
                Location = (string)item.Element(Types + "Location"),
                Categories = item.Element(Types + "Categories")?.Elements(Types + "String").Select(c => c.Value).ToArray(),
                Start = (DateTime)item.Element(Types + "Start"),
                End = (DateTime)item.Element(Types + "End"),
                IsAllDayEvent = (bool?)item.Element(Types + "IsAllDayEvent") ?? false
            }).ToList();
        }
    }
}
