// Stand-in for the Aliyun OSS SDK (not served here): the results the client returns and the exception it throws for server errors.
using System;
using System.Net;

namespace Aliyun.OSS
{
    public class BucketInfo
    {
        public Bucket Bucket { get; set; }
    }

    public class Bucket
    {
        public string Name { get; set; }
        public string Location { get; set; }
        public DateTime CreationDate { get; set; }
        public Owner Owner { get; set; }
    }

    public class Owner
    {
        public string Id { get; set; }
        public string DisplayName { get; set; }
    }

    public class PutObjectResult
    {
        public string ETag { get; set; }
    }
}

namespace Aliyun.OSS.Common
{
    /// <summary>An error reply from the server (its XML Error body), or a request that never got one (ErrorCode "ClientError").</summary>
    public class OssException : Exception
    {
        public OssException(string errorCode, string message, string requestId, string hostId, Exception inner = null) : base(message, inner)
        {
            ErrorCode = errorCode; RequestId = requestId; HostId = hostId;
        }

        public string ErrorCode { get; }
        public string RequestId { get; }
        public string HostId { get; }
        internal HttpStatusCode? StatusCode { get; set; }
    }
}
