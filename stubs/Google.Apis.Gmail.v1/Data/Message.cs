// Stand-in for Google.Apis.Gmail.v1.Data.Message from the Google.Apis.Gmail.v1 client library: only the
// fields the plug-in uses.
using Google.Apis.Requests;
using Newtonsoft.Json;

namespace Google.Apis.Gmail.v1.Data
{
    /// <summary>
    /// An email message.
    /// </summary>
    public class Message : IDirectResponseSchema
    {
        /// <summary>
        /// The whole RFC 2822 message, base64url encoded.
        /// </summary>
        [JsonProperty("raw")]
        public virtual string Raw { get; set; }

        /// <summary>
        /// The immutable ID of the message.
        /// </summary>
        [JsonProperty("id")]
        public virtual string Id { get; set; }

        /// <summary>
        /// The ID of the thread the message belongs to.
        /// </summary>
        [JsonProperty("threadId")]
        public virtual string ThreadId { get; set; }

        /// <summary>
        /// The ETag of the item.
        /// </summary>
        public virtual string ETag { get; set; }
    }
}
