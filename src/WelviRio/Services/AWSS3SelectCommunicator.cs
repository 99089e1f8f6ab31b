/*
 * Runs an S3 Select SQL query against a JSON Lines object in the EU West 1 region and returns the
 * matching records as one string. GetS3SelectResponseAsync passes its parameters to
 * GetSelectObjectContentEventStream, which builds and sends the request and returns the response's
 * event stream. The caller then walks that stream, keeps only record events, decodes each payload
 * as UTF-8 text through ReadPayload and joins the pieces.
 */
using System;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

namespace WelviRio.Services
{
    class AWSS3SelectCommunicator
    {
        private AWSS3SelectCommunicator awss3SelectCommunicator;
        public AWSS3SelectCommunicator AWSS3SelectComminicator
        {
            get { return awss3SelectCommunicator; }
            set { awss3SelectCommunicator = value; }
        }
        /// <summary>
        /// Expects the bucket, the object key and the SQL expression, in that order. Record
        /// payloads are joined as they come, and no records yields an empty string.
        /// </summary>
        public async Task<string> GetS3SelectResponseAsync(params string[] s3RqstParams)
        {
            // Disposing the event stream at the end of this block means every event must be read
            // inside it.
            using (ISelectObjectContentEventStream eventStream = await GetSelectObjectContentEventStream(s3RqstParams))
            {
                var recordResults = from ev in eventStream
                                    where ev is RecordsEvent
                                    let records = ev as RecordsEvent
                                    select ReadPayload(records);
                // ToArray forces the lazy query to run here, while the stream is still open;
                // non-record events are dropped by the where clause.
                return string.Concat(recordResults.ToArray());
            }
        }
        private static string ReadPayload(RecordsEvent records)
        {
            // Disposing the reader also disposes this event's payload stream once it has been read
            // to the end.
            using (StreamReader reader = new StreamReader(records.Payload, Encoding.UTF8))
            {
                return reader.ReadToEnd();
            }
        }
        private static async Task<ISelectObjectContentEventStream> GetSelectObjectContentEventStream(params string[] s3RqstParams)
        {
            // Fewer than three parameters throws IndexOutOfRangeException here, and any extra
            // parameters are ignored.
            string s3Bucket = s3RqstParams[0];
            string s3ObjectKey = s3RqstParams[1];
            string s3SelectExpression = s3RqstParams[2];

            var accessKey = "YOUR_AWS_ACCESS_KEY_ID";
            var secretKey = "YOUR_AWS_SECRET_ACCESS_KEY";
            var credentials = new BasicAWSCredentials(accessKey, secretKey);
            using AmazonS3Client client = new AmazonS3Client(credentials, RegionEndpoint.EUWest1);
            // The input is parsed as JSON Lines, one object per line, and the result rows come
            // back serialized as JSON.
            SelectObjectContentRequest request = new SelectObjectContentRequest()
            {
                Bucket = s3Bucket,
                Key = s3ObjectKey,
                ExpressionType = ExpressionType.SQL,
                Expression = s3SelectExpression,
                
                InputSerialization = new InputSerialization()
                {
                    JSON = new JSONInput()
                    {
                        JsonType = JsonType.Lines
                    }
                },
                OutputSerialization = new OutputSerialization()
                {
                    JSON = new JSONOutput()
                }
            };

            var response = await client.SelectObjectContentAsync(request);
            return response.Payload;
        }
    }
}
