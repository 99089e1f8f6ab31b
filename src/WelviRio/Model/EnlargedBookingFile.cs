using System.Collections.Generic;
using Travelport.TravelData;
using WelviRio.Extensions;

namespace WelviRio.Model
{
    /// <summary>
    /// The host's booking file together with what the plug-in gathers beside it: ticket data per
    /// passenger, the Trawys eligibility, segment information and NDC ticket numbers.
    /// </summary>
    public class EnlargedBookingFile
    {
        /// <summary>
        /// An empty file, for the test e-mail: BookingFile stays null.
        /// </summary>
        public EnlargedBookingFile()
        {
        }

        public EnlargedBookingFile(BookingFile pnr, List<Passenger> passengerInfo, TrawysData trawysData, bool areTicketsIssued, List<MyAdditionalSegmentInfo> addSegInfos, NDCTicketInfo ndcInfo)
        {
            BookingFile = pnr;
            PassengerTicketInfo = passengerInfo;
            TrawysData = trawysData;
            MyIsTicketedPNR = areTicketsIssued;
            MySegmentInfos = addSegInfos;
            NDCTicketInfo = ndcInfo;
        }

        public BookingFile BookingFile { get; }
        public List<Passenger> PassengerTicketInfo { get; }
        public TrawysData TrawysData { get; }
        public bool MyIsTicketedPNR { get; }
        public List<MyAdditionalSegmentInfo> MySegmentInfos { get; }
        public NDCTicketInfo NDCTicketInfo { get; }
    }
}
