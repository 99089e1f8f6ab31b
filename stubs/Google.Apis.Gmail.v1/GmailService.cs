// Stand-in for GmailService from the Google.Apis.Gmail.v1 client library: only the members the plug-in
// calls, built on the Google.Apis runtime so that requests really go to the Gmail REST API.
using System.Collections.Generic;
using Google.Apis.Services;

namespace Google.Apis.Gmail.v1
{
    /// <summary>
    /// The Gmail API service.
    /// </summary>
    public class GmailService : BaseClientService
    {
        /// <summary>
        /// Creates the service with the given initializer.
        /// </summary>
        public GmailService(Initializer initializer)
            : base(initializer)
        {
            Users = new UsersResource(this);
        }

        /// <summary>
        /// The service name.
        /// </summary>
        public override string Name => "gmail";

        /// <summary>
        /// The service base URI.
        /// </summary>
        public override string BaseUri => "https://gmail.googleapis.com/";

        /// <summary>
        /// The service base path.
        /// </summary>
        public override string BasePath => "";

        /// <summary>
        /// The features the service supports (none).
        /// </summary>
        public override IList<string> Features => new string[0];

        /// <summary>
        /// The "users" resource.
        /// </summary>
        public virtual UsersResource Users { get; }

        /// <summary>
        /// OAuth 2.0 scopes of the Gmail API.
        /// </summary>
        public static class Scope
        {
            /// <summary>
            /// Send email on your behalf.
            /// </summary>
            public const string GmailSend = "https://www.googleapis.com/auth/gmail.send";
        }
    }
}
