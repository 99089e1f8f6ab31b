using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace WelviRio.Model
{
    /// <summary>
    /// Ticket numbers of NDC bookings, which have no electronic ticket lines, read from the
    /// invoice remarks. The rule: "P" with the passenger number, the separator (an '@' in the
    /// remark, turned into '.' by the caller) and the 13-digit ticket number, e.g. "P1@0571234567890"
    /// gives passenger 1, ticket 0571234567890. Every such pair in the text counts.
    /// </summary>
    public class NDCTicketInfo
    {
        private static readonly Regex ticketPattern = new Regex(@"\bP(?<pax>\d{1,2})\.(?<tkt>\d{13})\b");

        public List<TicketNumberDetail> TicketNumberDetails { get; } = new List<TicketNumberDetail>();

        public void Parse(string text)
        {
            foreach (Match match in ticketPattern.Matches(text))
            {
                TicketNumberDetails.Add(new TicketNumberDetail(match.Groups["pax"].Value, match.Groups["tkt"].Value));
            }
        }
    }

    public class TicketNumberDetail
    {
        public TicketNumberDetail(string passengerNumber, string ticketNumber)
        {
            PassengerNumber = passengerNumber;
            TicketNumber = ticketNumber;
        }

        public string PassengerNumber { get; }
        public string TicketNumber { get; }
    }
}
