// Stand-in for GmailBaseServiceRequest from the Google.Apis.Gmail.v1 client library: the base of its requests.
using Google.Apis.Requests;
using Google.Apis.Services;

namespace Google.Apis.Gmail.v1
{
    /// <summary>
    /// Base class of the Gmail requests.
    /// </summary>
    public abstract class GmailBaseServiceRequest<TResponse> : ClientServiceRequest<TResponse>
    {
        /// <summary>
        /// Creates the request for the given service.
        /// </summary>
        protected GmailBaseServiceRequest(IClientService service)
            : base(service)
        {
        }
    }
}
