using System;
using System.Collections.Generic;

namespace WelviRio.Model
{
    /// <summary>
    /// A passenger as the ticket screens show it, with the tickets still in use and the ticket
    /// numbers of the SSR TKNE entries.
    /// </summary>
    public class Passenger
    {
        /// <param name="papName">The name as "FIRST LAST", the form of the booking's full names.</param>
        /// <param name="fullName">The ticket's own "LAST/FIRST" form; nothing reads it back.</param>
        public Passenger(string papName, string fullName = null)
        {
            PapName = papName;
        }

        public string PapName { get; }
        public List<ActiveTicket> ActiveTickets { get; } = new List<ActiveTicket>();
        public List<string> SSRTKNENbrs { get; } = new List<string>();
    }

    public class ActiveTicket
    {
        public ActiveTicket(string activeTicketNumber, string platingCarrier, List<TktSegment> tktSegments)
            : this(activeTicketNumber, platingCarrier, DateTime.MinValue, tktSegments)
        {
        }

        public ActiveTicket(string activeTicketNumber, string platingCarrier, DateTime tktIssuedOn, List<TktSegment> tktSegments)
        {
            ActiveTicketNumber = activeTicketNumber;
            PlatingCarrier = platingCarrier;
            TktIssuedOn = tktIssuedOn;
            TktSegments = tktSegments;
        }

        public string ActiveTicketNumber { get; }
        public string PlatingCarrier { get; }
        /// <summary>
        /// DateTime.MinValue when the ticket came from a filed fare, which has no issue date.
        /// </summary>
        public DateTime TktIssuedOn { get; }
        public List<TktSegment> TktSegments { get; }
    }

    /// <summary>
    /// One flight coupon of a ticket.
    /// </summary>
    public class TktSegment
    {
        /// <param name="fltClass">The booking class; nothing reads it back.</param>
        /// <param name="bagAllowance">The builder passes the baggage allowance followed by the passenger's name here.</param>
        /// <param name="fareQuotedOn">The filing date of the fare; DateTime.MinValue when unknown.</param>
        public TktSegment(string carrierCode, string fltNbr, string fltClass, string fltDateStr, string org, string des, string bagAllowance, DateTime fareQuotedOn = default(DateTime))
        {
            CarrierCode = carrierCode;
            FltNbr = fltNbr;
            FltDateStr = fltDateStr;
            Org = org;
            Des = des;
            BagAllowance = bagAllowance;
            FareQuotedOn = fareQuotedOn;
        }

        public string CarrierCode { get; }
        /// <summary>
        /// Four digits, e.g. "0012".
        /// </summary>
        public string FltNbr { get; }
        /// <summary>
        /// The flight date as "ddMMMyy" or "ddMMM"; its first two characters are the day.
        /// </summary>
        public string FltDateStr { get; }
        public string Org { get; }
        public string Des { get; }
        public string BagAllowance { get; }
        public DateTime FareQuotedOn { get; }
    }
}
