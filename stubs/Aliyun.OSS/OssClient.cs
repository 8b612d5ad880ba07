// Stand-in for the Aliyun OSS SDK (not served here): OssClient sends OSS REST requests (bucket info, bucket exists, put object) signed with the OSS v1 header to the configured endpoint.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Linq;
using Aliyun.OSS.Common;

namespace Aliyun.OSS
{
    public class OssClient
    {
        private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) };
        private readonly Uri endpoint;
        private readonly string accessKeyId, accessKeySecret;

        /// <summary>An endpoint without a scheme gets http://.</summary>
        public OssClient(string endpoint, string accessKeyId, string accessKeySecret)
        {
            string e = endpoint.Trim();
            if (!e.Contains("://")) e = "http://" + e;
            this.endpoint = new Uri(e.TrimEnd('/') + "/");
            this.accessKeyId = accessKeyId;
            this.accessKeySecret = accessKeySecret;
        }

        public BucketInfo GetBucketInfo(string bucketName)
        {
            using var resp = Send(HttpMethod.Get, bucketName, "", "?bucketInfo", null);
            XElement b = XDocument.Parse(resp.Content.ReadAsStringAsync().GetAwaiter().GetResult()).Root?.Element("Bucket");
            if (b == null) throw new OssException("InvalidResponse", "The bucket info reply has no Bucket element.", null, null);
            XElement owner = b.Element("Owner");
            DateTime.TryParse((string)b.Element("CreationDate"), CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out DateTime created);
            return new BucketInfo
            {
                Bucket = new Bucket
                {
                    Name = (string)b.Element("Name"),
                    Location = (string)b.Element("Location"),
                    CreationDate = created,
                    Owner = new Owner { Id = (string)owner?.Element("ID"), DisplayName = (string)owner?.Element("DisplayName") },
                },
            };
        }

        /// <summary>True when GET ?acl on the bucket succeeds, false on 404; other errors throw OssException.</summary>
        public bool DoesBucketExist(string bucketName)
        {
            try
            {
                using var resp = Send(HttpMethod.Get, bucketName, "", "?acl", null);
                return true;
            }
            catch (OssException e) when (e.StatusCode == HttpStatusCode.NotFound)
            {
                return false;
            }
        }

        public PutObjectResult PutObject(string bucketName, string key, string fileToUpload)
        {
            using var stream = File.OpenRead(fileToUpload);
            return PutObject(bucketName, key, stream);
        }

        public PutObjectResult PutObject(string bucketName, string key, Stream content)
        {
            var body = new StreamContent(content);
            // Every upload is labelled application/octet-stream here, whatever the key or file is;
            // the real SDK picks a Content-Type from the key's or file's extension when none is
            // given.
            body.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
            using var resp = Send(HttpMethod.Put, bucketName, key, "", body);
            return new PutObjectResult { ETag = resp.Headers.ETag?.Tag?.Trim('"') };
        }

        /// <summary>Path style ({endpoint}/{bucket}/{key}) for an IP or localhost endpoint, virtual-host style ({bucket}.{host}/{key}) otherwise.</summary>
        private Uri Address(string bucket, string key, string subresource)
        {
            string path = string.Join("/", key.Split('/').Select(Uri.EscapeDataString)) + subresource;
            bool pathStyle = endpoint.IsLoopback || endpoint.HostNameType == UriHostNameType.IPv4 || endpoint.HostNameType == UriHostNameType.IPv6;
            if (pathStyle) return new Uri(endpoint, Uri.EscapeDataString(bucket) + "/" + path);
            var b = new UriBuilder(endpoint) { Host = bucket + "." + endpoint.Host };
            return new Uri(b.Uri, path);
        }

        private HttpResponseMessage Send(HttpMethod method, string bucket, string key, string subresource, HttpContent body)
        {
            var req = new HttpRequestMessage(method, Address(bucket, key, subresource)) { Content = body };
            string date = DateTime.UtcNow.ToString("r", CultureInfo.InvariantCulture);
            string contentType = body?.Headers.ContentType?.ToString() ?? "";
            string toSign = method.Method + "\n\n" + contentType + "\n" + date + "\n/" + bucket + "/" + key + subresource;
            using var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(accessKeySecret ?? ""));
            string signature = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(toSign)));
            req.Headers.TryAddWithoutValidation("Date", date);
            req.Headers.TryAddWithoutValidation("Authorization", "OSS " + accessKeyId + ":" + signature);
            HttpResponseMessage resp;
            try
            {
                // Each request is sent once, and any failure reaches the caller at once; the real
                // SDK client retries failed requests up to its configured retry count.
                resp = Http.Send(req);
            }
            catch (Exception e) when (e is HttpRequestException || e is System.Threading.Tasks.TaskCanceledException || e is IOException)
            {
                throw new OssException("ClientError", "Request to " + req.RequestUri + " failed: " + e.Message, null, null, e);
            }
            if (resp.IsSuccessStatusCode) return resp;
            using (resp)
            {
                string text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                XElement err = null;
                try { if (!string.IsNullOrWhiteSpace(text)) err = XDocument.Parse(text).Root; } catch (System.Xml.XmlException) { }
                resp.Headers.TryGetValues("x-oss-request-id", out var ids);
                throw new OssException(
                    (string)err?.Element("Code") ?? resp.StatusCode.ToString(),
                    (string)err?.Element("Message") ?? ("HTTP " + (int)resp.StatusCode + " " + resp.ReasonPhrase),
                    (string)err?.Element("RequestId") ?? ids?.FirstOrDefault(),
                    (string)err?.Element("HostId") ?? req.RequestUri.Host)
                { StatusCode = resp.StatusCode };
            }
        }
    }
}
