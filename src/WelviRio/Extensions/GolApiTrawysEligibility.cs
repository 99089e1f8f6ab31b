/*
 * Data contracts for the Trawys eligibility call. The request wraps a GolApiRequest that holds the
 * session id and a RequestDetail, both made non-null by the constructors. The response wraps a
 * GolApiResponse that holds the ResponseDetail.
 */
using System.Runtime.Serialization;

namespace WelviRio.Extensions
{
	/// <summary>
	/// Envelope of the Trawys eligibility request: {"GolApi": {"PassivesessionId": ..., "RequestDetail": {...}}}.
	/// </summary>
	[DataContract]
	public class GolApiTrawysEligibilityRequest
	{
		[DataMember]
		public GolApiRequest GolApi { get; set; }

		public GolApiTrawysEligibilityRequest()
		{
			GolApi = new GolApiRequest();
		}
	}

	[DataContract]
	public class GolApiRequest
	{
		/// <summary>
		/// Order puts PassivesessionId before RequestDetail in the serialized output.
		/// </summary>
		[DataMember(Order = 1)]
		public string PassivesessionId { get; set; }
		[DataMember(Order = 2)]
		public RequestDetail RequestDetail { get; set; }

		public GolApiRequest()
		{
			// Empty rather than null until SetPassivesessionId is called.
			PassivesessionId = "";
			RequestDetail = new RequestDetail();
		}
		public void SetPassivesessionId(string passivesessionId)
		{
			PassivesessionId = passivesessionId;
		}
	}

	/// <summary>
	/// Envelope of the answer: {"GolApi": {"ResponseDetail": {...}}}.
	/// </summary>
	[DataContract]
	public class GolApiTrawysEligibilityResponse
	{
		[DataMember]
		public GolApiResponse GolApi { get; set; }
	}

	[DataContract]
	public class GolApiResponse
	{
		[DataMember]
		public ResponseDetail ResponseDetail { get; set; }
	}
}
