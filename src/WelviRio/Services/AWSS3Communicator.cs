// AWSS3Communicator.cs
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;

using WelviRio.Model;
using WelviRio.Common;


namespace WelviRio.Services {
    /// <summary>
    ///     Handles the communication with the AWS S3 Select.
    /// </summary>
    class AWSS3Communicator {
        /// <summary>
        /// A settable property of the class's own type; nothing in the methods here reads it.
        /// </summary>
        public AWSS3Communicator AWSS3SelectCommunicator { get; set; }

        /// <summary>
        ///     Performs the S3 Select request and retrieves the response.
        /// </summary>
        /// <param name="s3RqstParams">S3 request params.</param>
        /// <returns>String containing the response.</returns>
        public async Task<string> GetS3SelectResponseAsync(params string[] s3RqstParams)
        {
            // The event stream is disposed after all record payloads have been read into strings.
            using (var eventStream = await GetSelectObjectContentEventStream(s3RqstParams))
            {
                // S3 Select sends other events on the same stream as well as records, such as
                // progress, stats and end, so only RecordsEvent payloads are kept, in arrival
                // order.
                string[] recordResults = eventStream
                    .Where(ev => ev is RecordsEvent)
                    .Cast<RecordsEvent>()
                    .Select(records =>
                    {
                        // Each payload is read to its end as UTF-8 and becomes one array entry.
                        using (var reader = new StreamReader(records.Payload, Encoding.UTF8))
                        {
                            return reader.ReadToEnd();
                        }
                    }).ToArray();

                // An empty stream gives an empty string. The payloads are joined as they come, since
                // a record may be split across two of them; each record ends with its own newline.
                var results = string.Concat(recordResults);

                PluginLogger.Instance.Information("Read from AWS: {Results}", results);

                return results;
            }
        }

        /// <summary>
        ///     Sends the request to select S3 object.
        /// </summary>
        /// <param name="s3RqstParams">S3 request params.</param>
        /// <returns>Select object content event stream.</returns>
        private static async Task<ISelectObjectContentEventStream> GetSelectObjectContentEventStream(params string[] s3RqstParams)
        {
            // Arguments are positional: bucket, object key, SQL expression. With fewer than three,
            // this throws IndexOutOfRangeException before any client is made.
            string s3Bucket = s3RqstParams[0];
            string s3ObjectKey = s3RqstParams[1];
            string s3SelectExpression = s3RqstParams[2];

            var credentials = new BasicAWSCredentials("<AWS_ACCESS_KEY_ID>", "<AWS_SECRET_ACCESS_KEY>");
            // A new client is built on each call from fixed basic credentials and the EU West 1
            // region endpoint.
            using (AmazonS3Client client = new AmazonS3Client(credentials, RegionEndpoint.EUWest1))
            {
                PluginLogger.Instance.Information("Going to send {S3SelectExpression} to {S3ObjectKey}", s3SelectExpression, s3ObjectKey);
                try
                {
                    // Input is read as JSON Lines, where each line of the object is one JSON
                    // document, and matching rows come back as JSON records.
                    SelectObjectContentResponse response = await client.SelectObjectContentAsync(new SelectObjectContentRequest
                    {
                        Bucket = s3Bucket,
                        Key = s3ObjectKey,
                        ExpressionType = ExpressionType.SQL,
                        Expression = s3SelectExpression,
                        InputSerialization = new InputSerialization
                        {
                            JSON = new JSONInput
                            {
                                JsonType = JsonType.Lines
                            }
                        },
                        OutputSerialization = new OutputSerialization
                        {
                            JSON = new JSONOutput()
                        }
                    });

                    // The payload event stream goes back to GetS3SelectResponseAsync, which
                    // enumerates and disposes it.
                    return response.Payload;
                }
                catch (Exception ex)
                {
                    // Any failure is logged and then rethrown to the caller.
                    PluginLogger.Instance.Error(ex, "Failed to get S3 Select response");
                    throw;
                }
            }
        }

        /// <summary>
        /// Uploads a local file under the given key. It returns true only when S3 answers HTTP 200;
        /// any other status is logged as an error and gives false. Exceptions from the client, such
        /// as a missing file or network failure, are not caught and reach the caller.
        /// </summary>
        public static async Task<bool> UploadFileAsync(string bucketName, string objectName, string filePath)
        {
            var credentials = new BasicAWSCredentials("<AWS_ACCESS_KEY_ID>", "<AWS_SECRET_ACCESS_KEY>");
            using IAmazonS3 client = new AmazonS3Client(credentials, RegionEndpoint.EUWest1);

            var request = new PutObjectRequest
            {
                BucketName = bucketName,
                Key = objectName,
                FilePath = filePath,
            };

            // The current user profile is used only in the log messages below.
            UserProfile currUser = UserProfile.Instance;

            var response = await client.PutObjectAsync(request);

            if (response.HttpStatusCode == HttpStatusCode.OK)
            {
                PluginLogger.Instance.Information("Successfully uploaded {ObjectName} to {BucketName} by user {CurrUser}", objectName, bucketName, currUser);
                return true;
            }
            PluginLogger.Instance.Error("Upload failed for {ObjectName} to {BucketName} by user {CurrUser}", objectName, bucketName, currUser);
            return false;

        }

        /// <summary>
        /// Returns every object key under a folder prefix, going through all result pages and
        /// skipping folder marker keys. An empty or whitespace bucket or prefix throws
        /// ArgumentException before any request.
        /// </summary>
        public static async Task<IReadOnlyList<string>> ListObjectsInFolderAsync(
                string bucketName,
                string folderPrefix,
                System.Threading.CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(bucketName))
                throw new ArgumentException("Bucket name must not be empty.", nameof(bucketName));
            if (string.IsNullOrWhiteSpace(folderPrefix))
                throw new ArgumentException("Folder prefix must not be empty.", nameof(folderPrefix));

            // The prefix is made to end in a slash, so "reports" becomes "reports/" and a sibling
            // such as "reports2/x" does not match.
            if (!folderPrefix.EndsWith("/"))
            {
                folderPrefix += "/";
            }


            var credentials = new BasicAWSCredentials("<AWS_ACCESS_KEY_ID>", "<AWS_SECRET_ACCESS_KEY>");
            using var client = new AmazonS3Client(credentials, RegionEndpoint.EUWest1);

            var keys = new List<string>();
            // A null token asks for the first page; each later request carries the token from the
            // previous response.
            string continuationToken = null;

            do
            {
                var request = new ListObjectsV2Request
                {
                    BucketName = bucketName,
                    Prefix = folderPrefix,
                    ContinuationToken = continuationToken
                };

                var response = await client.ListObjectsV2Async(request, cancellationToken).ConfigureAwait(false);

                foreach (var s3Object in response.S3Objects)
                {
                    // Keys ending in "/" are zero-byte folder markers, not files, and are left
                    // out.
                    if (s3Object.Key.EndsWith("/"))
                        continue;

                    keys.Add(s3Object.Key);
                }

                // The loop stops once S3 reports the listing is no longer truncated.
                continuationToken = response.IsTruncated ? response.NextContinuationToken : null;
            }
            while (continuationToken != null);

            PluginLogger.Instance.Information("Listed {Count} objects in {BucketName}/{FolderPrefix}", keys.Count, bucketName, folderPrefix);
            return keys;
        }
        /// <summary>
        /// Downloads one object and returns its whole body as a UTF-8 string. Empty arguments throw
        /// ArgumentException; download or read errors are logged and rethrown.
        /// </summary>
        public static async Task<string> GetObjectContentAsStringAsync(
    string bucketName,
    string key,
    System.Threading.CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(bucketName))
                throw new ArgumentException("Bucket name must not be empty.", nameof(bucketName));
            if (string.IsNullOrWhiteSpace(key))
                throw new ArgumentException("Key must not be empty.", nameof(key));

            var credentials = new BasicAWSCredentials("<AWS_ACCESS_KEY_ID>", "<AWS_SECRET_ACCESS_KEY>");
            using var client = new AmazonS3Client(credentials, RegionEndpoint.EUWest1);

            var request = new GetObjectRequest
            {
                BucketName = bucketName,
                Key = key
            };

            // The response, its stream and the reader are released in reverse order when the try
            // block leaves, whether it succeeds or fails.
            try
            {
                using GetObjectResponse response = await client.GetObjectAsync(request, cancellationToken).ConfigureAwait(false);
                using Stream responseStream = response.ResponseStream;
                using var reader = new StreamReader(responseStream, Encoding.UTF8);

                // read entire stream to string
                string content = await reader.ReadToEndAsync().ConfigureAwait(false);
                PluginLogger.Instance.Information("Downloaded object {Key} from {BucketName}", key, bucketName);
                return content;

            }
            catch (Exception ex)
            {
                PluginLogger.Instance.Error(ex, "Error getting object {Key} from {BucketName}", key, bucketName);
                throw;
            }
        }

        /// <summary>
        /// Builds the object key from folder and file name and hands off to
        /// GetObjectContentAsStringAsync, which checks the bucket name. The method is not async, so
        /// these argument checks throw at the call itself and not through the returned task.
        /// </summary>
        public static Task<string> GetTemplateFromFolderAsync(
    string bucketName,
    string folderPrefix,
    string fileName,
    System.Threading.CancellationToken cancellationToken = default)
        {
            if (string.IsNullOrWhiteSpace(folderPrefix))
                throw new ArgumentException("Folder prefix must not be empty.", nameof(folderPrefix));
            if (string.IsNullOrWhiteSpace(fileName))
                throw new ArgumentException("File name must not be empty.", nameof(fileName));

            // normalize folder prefix
            if (!folderPrefix.EndsWith("/"))
            {
                folderPrefix += "/";
            }

            // For example, folder "tpl" and file "a.html" give key "tpl/a.html"; "tpl/" gives the
            // same key.
            string key = folderPrefix + fileName;
            return GetObjectContentAsStringAsync(bucketName, key, cancellationToken);
        }
    }
}
