/*
 * Builds a JSON results document for one event and puts it into an S3 bucket. Upload eagerly loads
 * every passing of the event with its session, competitor and loop links.
 * TotalKartingZeroApiClient turns these and the upload model into an event model, which is
 * serialized with timestamp converters, leaving out null values. UploadToS3 splits the configured
 * bucket setting into a bucket name and key prefix, then stores the bytes using the credentials
 * from the timing settings. Upload logs any exception, including ones rethrown by UploadToS3, and
 * does not pass it to the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using ObriNo.Core.Infrastructure.Logging;
using ObriNo.Core.Serialization.Newtonsoft;
using Amazon;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Model;
using Newtonsoft.Json;
using NHibernate.Linq;
using RaceManagement.Core.Data.NHibernate;
using RaceManagement.Core.ResultsIntegration;
using RaceManagement.Core.Model;
using RaceManagement.Timing.Engine.Model;

namespace RaceManagement.Exports
{
	public class TkzFileUploadClient
	{
		private readonly IReadOnlySession _nhSession;
		private readonly ITimingSettings _timingSettings;
		private readonly ILogger _logger;

		public TkzFileUploadClient (
			IReadOnlySession nhSession,
			ITimingSettings timingSettings,
			ILogger logger)
		{
			_nhSession = nhSession;
			_timingSettings = timingSettings;
			_logger = logger;
		}

		public async Task Upload (int eventId, ResultsUpload uploadModel)
		{
			try {
				// The Fetch calls join the linked entities into this one query, so building the
				// model does not need a separate load for each passing.
				var passings =
					_nhSession.Query<Passing> ()
						.Where (p => p.Session.Event.Id == eventId)
						.Fetch (p => p.Session)
						.Fetch (p => p.RaceCompetitor)
						.ThenFetch (rc => rc.EventCompetitor)
						.Fetch (p => p.Loop)
						.ToList ();

				var tkzClient = new TotalKartingZeroApiClient (_logger);
				var events = tkzClient.BuildModel (uploadModel, passings);

				using (var ms = new MemoryStream ()) {
					var serializer = new JsonSerializer {
						NullValueHandling = NullValueHandling.Ignore,
					};
					serializer.Converters.Add (new TimeStampJsonConverter ());
					serializer.Converters.Add (new NullableTimeStampJsonConverter ());
					serializer.Converters.Add (new RawTimeStampJsonConverter ());
					serializer.Converters.Add (new NullableRawTimeStampJsonConverter ());

					using (var sw = new StreamWriter (ms)) {
						using (var writer = new JsonTextWriter (sw)) {
							serializer.Serialize (writer, events);
						}
					}
					// The writers are disposed first so their buffered JSON is flushed into the
					// MemoryStream; ToArray still works after the StreamWriter has closed it.
					var data = ms.ToArray ();
					// The key name is year, month and event name joined by dashes; the month is
					// not zero-padded, so June gives 6.
					await UploadToS3 ($"{uploadModel.EventYear}-{uploadModel.EventDate.Month}-{uploadModel.EventName}",
						data);

					_logger.Info ("TKZ file uploaded successfully");
				}
			} catch (Exception e) {
				_logger.Error ("Failed to upload TKZ file to S3", e);
			}
		}

		private async Task UploadToS3 (string fileName, byte[] data)
		{
			try {
				var accessKey = _timingSettings.TkzAccessKey;
				var secretKey = _timingSettings.TkzSecret;

				// The first segment is the bucket and the rest is the key prefix. For example,
				// "bucket/results/tkz" gives bucket "bucket" and key "results/tkz/<name>.json",
				// while a setting with no slash gives key "<name>.json".
				var bucketParts = _timingSettings.TkzBucketName.Split ('/');
				var bucketName = bucketParts.Length > 0 ? bucketParts [0] : _timingSettings.TkzBucketName;
				var prefix = string.Join ("/", bucketParts.Skip (1));

				var s3Path = string.IsNullOrWhiteSpace (prefix)
					? $"{fileName}.json"
					: $"{prefix}/{fileName}.json";

				var config = new AmazonS3Config {
					RegionEndpoint = RegionEndpoint.EUWest2
				};
				// The TkzS3ServiceUrl app setting points the upload at another S3 service (path-style
				// addressing); without it the bucket's AWS region is used.
				var serviceUrl = System.Configuration.ConfigurationManager.AppSettings ["TkzS3ServiceUrl"];
				if (!string.IsNullOrWhiteSpace (serviceUrl)) {
					config.ServiceURL = serviceUrl;
					config.ForcePathStyle = true;
				}

				using (var s3Client = new AmazonS3Client (new BasicAWSCredentials (accessKey, secretKey), config)) {
					using (var ms = new MemoryStream (data)) {
						// The AuthenticatedRead canned ACL lets any authenticated AWS account read
						// the stored object.
						var putRequest = new PutObjectRequest {
							BucketName = bucketName,
							Key = s3Path,
							InputStream = ms,
							ContentType = "application/json",
							CannedACL = S3CannedACL.AuthenticatedRead
						};

						await s3Client.PutObjectAsync (putRequest);
					}
				}
			} catch (Exception) {
				// The rethrow keeps the original stack trace, and Upload's handler logs the
				// exception.
				throw;
			}
		}
	}
}
