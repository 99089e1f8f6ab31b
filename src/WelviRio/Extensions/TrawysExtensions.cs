/*
 * Asks a remote JSON service whether a booking is eligible for Trawys content, and returns an
 * eligibility flag, an auth token and a link. GetTrawysData fills the DataContract request classes
 * from the booking, the passengers and the current host session. It then serializes them, posts
 * them with basic authentication and deserializes the reply into the response classes. Any
 * exception on that path is logged and yields a TrawysData with its defaults: not eligible, with
 * an empty token and link.
 */
using WelviRio.Common;
using WelviRio.Model;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using Travelport.Smartpoint.Common;
using Travelport.Smartpoint.Helpers.UI;
using Travelport.TravelData;
using static System.Net.WebRequestMethods;

namespace WelviRio.Extensions
{
	/// <summary>
	/// The constructor only affects instances built in code. The data contract deserializer does
	/// not run constructors, so a reply without this section leaves it null, which GetTrawysData
	/// checks.
	/// </summary>
	[DataContract]
	public class ResponseDetail
	{
		[DataMember]
		public TrawysContentAvailabilityResponse_1 TrawysContentAvailabilityResponse_1 { get; set; }
		public ResponseDetail()
		{
			TrawysContentAvailabilityResponse_1 = new TrawysContentAvailabilityResponse_1();
		}
	}


	[DataContract]
	public class TrawysContentAvailabilityResponse_1
	{
		[DataMember]
		public ResponseContent Content { get; set; }
		[DataMember]
		public AuthorizationToken AuthToken { get; set; }
		[DataMember]
		public TrawysLink Link { get; set; }

	}

	[DataContract]
	public class ResponseContent
	{
		/// <summary>
		/// The JSON member "Available" is mapped onto Avail.
		/// </summary>
		[DataMember(Name = "Available")]
		public bool Avail { get; set; }
	}

	[DataContract]
	public class AuthorizationToken
	{
		/// <summary>
		/// The token text is read from a JSON member named "$t".
		/// </summary>
		[DataMember(Name = "$t")]
		public string AuthTok { get; set; }
	}
	[DataContract]
	public class TrawysLink
	{
		[DataMember(Name = "$t")]
		public string Link { get; set; }
	}
	[DataContract]
	public class RequestDetail
	{
		[DataMember]
		public TrawysContentAvailabilityRequest_1 TrawysContentAvailabilityRequest_1 { get; set; }
        public RequestDetail()
        {
			TrawysContentAvailabilityRequest_1 = new TrawysContentAvailabilityRequest_1();
        }
    }

	[DataContract]
	public class TrawysContentAvailabilityRequest_1
	{
		/// <summary>
		/// The Order values fix the member order in the written JSON: reservation lookup, then PCC,
		/// then airlines.
		/// </summary>
		[DataMember(Name = "ReservationLookup", Order =1)]
		public ReservationDetails ResSurnameAndLocator { get; set; }
		[DataMember(Order =2)]
		public AgencyPseudoCity AgencyPcc { get; set; }
		[DataMember(Order = 3)]
		public PNRAirlinesList FlightSegmentAirlines { get; set; }


		/// <summary>
		/// The nested objects are created here so that callers can use SetPcc and the nested
		/// setters right after construction.
		/// </summary>
		public TrawysContentAvailabilityRequest_1()
		{
			ResSurnameAndLocator = new ReservationDetails();
			AgencyPcc = new AgencyPseudoCity();
			FlightSegmentAirlines = new PNRAirlinesList();
		}
		public void SetPcc(string pcc)
		{
			AgencyPcc.AgyPcc = pcc;
		}
	}
	[DataContract]
	public class AgencyPseudoCity
	{
		[DataMember(Name ="$t")]
		public string AgyPcc { get; set; }
		public AgencyPseudoCity()
		{
			AgyPcc = "";
		}

	}


	[DataContract]
	public class ReservationDetails
	{
		[DataMember(Name = "Surname", Order = 1)]
		public string PassengerSurname { get; set; }
		[DataMember(Name = "Locator", Order = 2)]
		public string RecordLocator { get; set; }

		public ReservationDetails()
		{
			PassengerSurname = "";
			RecordLocator = "";
		}
		public void SetReservationDetails(string anyPapSurname, string recLoc)
		{
			PassengerSurname = anyPapSurname;
			RecordLocator = recLoc;
		}
	}

	/// <summary>
	/// This class has no [DataContract] attribute, so the serializer writes all of its public
	/// read-write properties under their own names.
	/// </summary>
	public class SegmentCarrierList
	{
		public string MarketingAirline { get; set; }
		public string OperatingAirline { get; set; }
		public SegmentCarrierList()
		{
			MarketingAirline = null;
			OperatingAirline = null;
		}

	}
	public class PNRAirlinesList
	{

		public string ValidatingAirline { get; set; }
		public List<SegmentCarrierList> FlightSegmentAirline { get; set; }
		public PNRAirlinesList()
		{
			ValidatingAirline = "";
			FlightSegmentAirline = new List<SegmentCarrierList>();
		}
		public void SetValidatingAirline(string validatingAirline)
		{
			ValidatingAirline = validatingAirline;
		}
		public void AddCarrierList(SegmentCarrierList cList)
		{
			FlightSegmentAirline.Add(cList);
		}
	}
	static class TrawysExtensions
    {
		private const string webUsername = "YOUR_TRAWYS_USERNAME";
		private const string webPassword = "YOUR_TRAWYS_PASSWORD";
		public static TrawysData GetTrawysData(this BookingFile pnr, List<Passenger> passengerList)
		{
			TrawysData trawysData = new TrawysData();

            string platingCarrier = "";

			const string serviceURL = "https://golapi.golibe.com/json.php";
			HostUserSettings currentUserSettings = UIHelper.Instance.CurrentTEControl.Connection.HostUserSettings;
			// Takes the first passenger with at least one active ticket, then that passenger's
			// first ticket with a number. For example, if passenger one has no tickets and
			// passenger two has tickets "" and "123", the ticket "123" is picked. The
			// null-conditional operators turn null passengers or ticket lists into no match.
			var ticket = passengerList.FirstOrDefault(p => p?.ActiveTickets?.Count > 0)?
				.ActiveTickets?.FirstOrDefault(t => !string.IsNullOrEmpty(t?.ActiveTicketNumber));

			if (ticket != null)
			{
				platingCarrier = ticket.PlatingCarrier;
			}

            try
            {

                GolApiTrawysEligibilityRequest requestDetail = new GolApiTrawysEligibilityRequest();
                // The passive session id is the current PCC, an underscore and the active area's
                // sign-on identifier; for PCC P and sign-on S it is "P_S".
                requestDetail.GolApi.SetPassivesessionId(currentUserSettings.CurrentPcc + "_" + currentUserSettings.CurrentSession.ActiveArea.SignOnIdentifier);

                requestDetail.GolApi.RequestDetail.TrawysContentAvailabilityRequest_1.FlightSegmentAirlines.SetValidatingAirline(platingCarrier);

                // The surname comes from the first passenger with a non-empty last name. If there
                // is none, First throws and the catch returns the defaults.
                requestDetail.GolApi.RequestDetail.TrawysContentAvailabilityRequest_1.ResSurnameAndLocator.
                    SetReservationDetails(pnr.Passengers.First(p => p.LastName != "").LastName, pnr.RecordLocator);

                // This fallback runs only when the validating airline is exactly the empty string,
                // as left when no ticketed passenger was found.
                if (requestDetail.GolApi.RequestDetail.TrawysContentAvailabilityRequest_1.FlightSegmentAirlines.ValidatingAirline == "")
                {
                    // When there are no filed fares, FirstOrDefault gives null and the dereference
                    // throws into the catch.
                    platingCarrier = pnr.FiledFares.FirstOrDefault().PlatingCarrier.Code;
                    requestDetail.GolApi.RequestDetail.TrawysContentAvailabilityRequest_1.FlightSegmentAirlines.SetValidatingAirline(platingCarrier ?? "");
                }


                requestDetail.GolApi.RequestDetail.TrawysContentAvailabilityRequest_1.SetPcc(currentUserSettings.CurrentPcc);

                // Each air segment adds one entry. The operating airline falls back to the
                // marketing carrier when OperatedBy is null.
                foreach (var pnrSegment in pnr.AirSegments)
                {
                    SegmentCarrierList segmentCarrierList = new SegmentCarrierList
                    {
                        MarketingAirline = pnrSegment.Carrier.Code,
                        OperatingAirline = pnrSegment.OperatedBy != null ? pnrSegment.OperatedBy.Code : pnrSegment.Carrier.Code
                    };
                    requestDetail.GolApi.RequestDetail.TrawysContentAvailabilityRequest_1.FlightSegmentAirlines.AddCarrierList(segmentCarrierList);
                }
                var json = Serialize(requestDetail);

                string responseFromServer = "";

                // create the web request object
                HttpWebRequest webRequest = (HttpWebRequest)WebRequest.Create(serviceURL);
                webRequest.ContentType = "application/json";
                webRequest.Method = "POST";

                // form authorization header value
                string credentials = Convert.ToBase64String(Encoding.GetEncoding("ISO-8859-1").GetBytes(webUsername + ":" + webPassword));
                // apply authorization header
                webRequest.Headers.Add("Authorization", "Basic " + credentials);

                // write to request stream 
                using (var streamWriter = new StreamWriter(webRequest.GetRequestStream()))
                {
                    // The writer is flushed and closed before GetResponse so that the whole body
                    // is written to the request stream first.
                    streamWriter.Write(json);
                    streamWriter.Flush();
                    streamWriter.Close();

                }
                // send request to server and gets its response
                HttpWebResponse webResponse = (HttpWebResponse)webRequest.GetResponse();

                // get the response stream from server
                using (StreamReader streamReader = new StreamReader(webResponse.GetResponseStream()))
                {
                    responseFromServer = streamReader.ReadToEnd();
                }

                var responseData = Deserialize<GolApiTrawysEligibilityResponse>(responseFromServer);
                // If the reply lacks this section, the defaults set by the TrawysData constructor
                // are returned unchanged.
                if (responseData.GolApi.ResponseDetail.TrawysContentAvailabilityResponse_1 != null)
                {
                    trawysData.IsTrawysEligible = responseData.GolApi.ResponseDetail.TrawysContentAvailabilityResponse_1.Content.Avail;
                    trawysData.TrawysAuthToken = responseData.GolApi.ResponseDetail.TrawysContentAvailabilityResponse_1.AuthToken.AuthTok;
                    trawysData.TrawysLink = PluginConfiguration.Instance.TrawysDomain != "" && WelviRio.Model.UserProfile.FeatureAllowed("trip-manager-branding")
                        ? "https://" + PluginConfiguration.Instance.TrawysDomain + "/deeplink?auth=" + trawysData.TrawysAuthToken
                        : responseData.GolApi.ResponseDetail.TrawysContentAvailabilityResponse_1.Link.Link;
                }
            }
            catch (Exception ex)
            {
                // A failure at any step, from the request build through the HTTP call to parsing,
                // is logged and the partly filled or default data is returned.
                PluginLogger.Instance.Error(ex, "Error getting Trawys data");
                return trawysData;
            }
            return trawysData;
        }
        /// <summary>
        /// An instance is created only to get its runtime type, so T needs a public parameterless
        /// constructor. The JSON text is passed to the serializer as UTF-16 bytes.
        /// </summary>
        private static T Deserialize<T>(string json)
        {
            T obj = Activator.CreateInstance<T>();
            using (MemoryStream ms = new MemoryStream(Encoding.Unicode.GetBytes(json)))
            {
                DataContractJsonSerializer serializer = new DataContractJsonSerializer(obj.GetType());
                return (T)serializer.ReadObject(ms);
            }
        }
		/// <summary>
		/// Serializes Request Json
		/// </summary>
		/// <param name="golApiReq"></param>
		/// <returns>Request Json</returns>
		private static string Serialize(GolApiTrawysEligibilityRequest golApiReq)
        {
            MemoryStream stream = new MemoryStream();
            DataContractJsonSerializer ser = new DataContractJsonSerializer(typeof(GolApiTrawysEligibilityRequest));
            ser.WriteObject(stream, golApiReq);
            // The stream is rewound after writing; without this, ReadToEnd would start at the end
            // and return an empty string.
            stream.Position = 0;
            StreamReader sr = new StreamReader(stream);
            return sr.ReadToEnd();
        }
	}

    /// <summary>
    /// Trawys Data model
    /// </summary>
    public class TrawysData
    {
        public bool IsTrawysEligible { get; set; }
        public string TrawysAuthToken { get; set; }
        public string TrawysLink { get; set; }

		/// <summary>
		/// These defaults are what callers receive when the lookup fails or the reply has no
		/// availability section.
		/// </summary>
		public TrawysData()
        {
			IsTrawysEligible = false;
			TrawysAuthToken = "";
			TrawysLink = "";
        }
    }
}
