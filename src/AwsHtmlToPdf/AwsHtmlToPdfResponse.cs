/*
 * Data-contract shape of the reply, mapping the JSON-style names "result" and "content" onto two
 * string properties.
 */
using System.Runtime.Serialization;

namespace AwsHtmlToPdf
{
    [DataContract]
    internal class AwsHtmlToPdfResponse
    {
        [DataMember(Name = "result")]
        public string Result { get; set; }

        [DataMember(Name = "content")]
        public string Content { get; set; }
    }
}
