/*
 * Tests video uploads and account lookups against FakeServer, which plays the Baidu OAuth and
 * drive endpoints and the OSS bucket. Handlers decide by path and query parameters and answer
 * anything else with an error, so a wrong URL, parameter or credential shows as a failed call.
 * Settings stored through DBUtil choose the token, keys and endpoint the helper uses, and a
 * changed upload timeout is set back afterwards.
 */
using System.Security.Cryptography;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using print_helper.api;
using print_helper.util;
using Xunit;

namespace print_helper.Tests.Network;

/// <summary>
/// Video storage: the Baidu cloud drive's open API and Aliyun OSS, both answered by FakeServer.
/// </summary>
public class StorageTests
{
    private static (int, string) Json(object body, int status = 200)
    {
        return (status, JsonConvert.SerializeObject(body));
    }

    /// <summary>
    /// The OAuth token endpoint: a known code or refresh token gets tokens, anything else an error.
    /// </summary>
    private static (int, string) Token(FakeServer.Request r)
    {
        // A request without client_id gets 401, so token calls only succeed when the helper sends
        // it.
        if (r.Param("client_id") == null)
        {
            return Json(new { error = "invalid_client" }, 401);
        }
        // Only code-1 for authorization_code and refresh-1 for refresh_token succeed, both
        // yielding the same new pair.
        if (r.Param("grant_type") == "authorization_code" && r.Param("code") == "code-1"
            || r.Param("grant_type") == "refresh_token" && r.Param("refresh_token") == "refresh-1")
        {
            return Json(new { access_token = "access-2", refresh_token = "refresh-2" });
        }
        // Any other grant gets 400 with invalid_grant, which RefreshBaiduToken must return in
        // error rather than throw.
        return Json(new { error = "invalid_grant", error_description = "refresh token has been used" }, 400);
    }

    [Fact]
    public async Task BaiduTokensComeFromTheCodeOrTheRefreshToken()
    {
        using var server = new FakeServer(r => r.Path == "/oauth/2.0/token" ? Token(r) : (404, ""));
        var fromCode = await BaseApi.GetBaiduToken("code-1");
        Assert.Equal("access-2", fromCode.access_token);
        Assert.Equal("refresh-2", fromCode.refresh_token);
        Assert.True(string.IsNullOrWhiteSpace(fromCode.error));
        var refreshed = await BaseApi.RefreshBaiduToken("refresh-1");
        Assert.Equal("access-2", refreshed.access_token);
        var refused = await BaseApi.RefreshBaiduToken("refresh-old");
        Assert.Equal("invalid_grant", refused.error);
    }

    [Fact]
    public async Task BaiduInfoGivesTheUserAndSpaceInGbOrAnEmptyName()
    {
        TestEnv.Start();
        // Any token but access-info gets errno -6; with it, uinfo and quota answer by path.
        using var server = new FakeServer(r => r.Param("access_token") != "access-info"
            ? Json(new { errno = -6, errmsg = "invalid token" })
            : r.Path == "/rest/2.0/xpan/nas" && r.Param("method") == "uinfo"
                ? Json(new { errno = 0, errmsg = "succ", baidu_name = "pan-user", uk = 1 })
                : r.Path == "/api/quota"
                    ? Json(new { errno = 0, total = 2199023255552L, used = 1610612736L, free = 0 })
                    : (404, ""));
        DBUtil.Set("baiduAccessToken", "access-info");
        var info = await BaseApi.GetBaiduInfo();
        Assert.Equal("pan-user", info.baidu_name);
        // Sizes come back in GB: used 1610612736 / 1024³ = 1.5 and total 2199023255552 / 1024³ =
        // 2048.
        Assert.Equal(1.5m, info.used);
        Assert.Equal(2048m, info.total);
        DBUtil.Set("baiduAccessToken", "access-expired");
        var refused = await BaseApi.GetBaiduInfo();
        Assert.NotNull(refused);
        Assert.True(string.IsNullOrEmpty(refused.baidu_name));
    }

    [Fact]
    public async Task BaiduUploadSendsTheBlocksAndCreatesTheFileInTheAppFolder()
    {
        TestEnv.Start();
        DBUtil.Set("baiduAccessToken", "access-upload");
        var local = Path.Combine(TestEnv.AppData, "baidu-video.mp4");
        // A file just over 4 MiB, filled from a seeded Random so each run sends the same bytes.
        var bytes = new byte[4 * 1024 * 1024 + 1000];
        new Random(6).NextBytes(bytes);
        File.WriteAllBytes(local, bytes);
        // Parts are keyed by partseq, so the values come out in part order when rejoined or
        // hashed.
        var parts = new SortedDictionary<int, byte[]>();
        string created = null;
        using var server = new FakeServer(r =>
        {
            var form = HttpUtility.ParseQueryString(r.Text);
            // Each case is the path plus the method parameter, one per upload step: precreate,
            // upload of each part, then create.
            switch (r.Path + "?" + r.Param("method"))
            {
                case "/rest/2.0/xpan/file?precreate":
                    return Json(new { errno = 0, uploadid = "up-1", return_type = 1, block_list = new[] { 0, 1 } });
                case "/rest/2.0/pcs/superfile2?upload":
                    // multipart body: the part's bytes sit between the blank line after its headers and the closing boundary
                    var text = r.Body;
                    int start = IndexOf(text, "\r\n\r\n"u8.ToArray()) + 4;
                    int end = IndexOf(text, "\r\n--"u8.ToArray(), start);
                    parts[int.Parse(r.Param("partseq"))] = text[start..end];
                    // The reply's md5 is the part's lowercase hex MD5, which create's block_list
                    // is later checked against.
                    return Json(new { md5 = Convert.ToHexString(MD5.HashData(text[start..end])).ToLowerInvariant() });
                case "/rest/2.0/xpan/file?create":
                    var blocks = JArray.Parse(form["block_list"]).Select(b => b.ToString());
                    var sent = parts.Values.Select(p => Convert.ToHexString(MD5.HashData(p)).ToLowerInvariant());
                    // create fails with errno 31352 unless the upload id, the MD5 list in partseq
                    // order and the total size all match what was sent.
                    if (form["uploadid"] != "up-1" || !blocks.SequenceEqual(sent) || form["size"] != bytes.Length.ToString())
                    {
                        return Json(new { errno = 31352 });
                    }
                    created = form["path"];
                    return Json(new { errno = 0, path = created, size = form["size"], fs_id = 1 });
            }
            return (404, "");
        });
        Assert.Equal("OK", await BaseApi.UploadBaiduFile("sid-1/2026-01-01/v1.mp4", local));
        // The remote name is placed under the app folder /apps/助手/ on the drive.
        Assert.Equal("/apps/助手/sid-1/2026-01-01/v1.mp4", created);
        Assert.Equal(bytes, parts.Values.SelectMany(p => p).ToArray());
    }

    [Fact]
    public async Task BaiduUploadFailsWhenTheServerAnswersAfterTheUploadTimeout()
    {
        TestEnv.Start();
        var local = Path.Combine(TestEnv.AppData, "baidu-slow.mp4");
        File.WriteAllText(local, "slow video");
        using var server = new FakeServer(r =>
        {
            // Each answer takes 2 seconds, longer than the 1-second UploadTimeOut set below.
            Thread.Sleep(2000);
            return Json(new { errno = 0, uploadid = "up-slow", block_list = Array.Empty<int>(), path = "/apps/slow.mp4" });
        });
        DBUtil.SetDouble("UploadTimeOut", 1);
        try
        {
            Assert.NotEqual("OK", await BaseApi.UploadBaiduFile("sid-1/2026-01-01/slow.mp4", local));
        }
        finally
        {
            // The setting lives in the shared database, so it is put back to 60 for later tests.
            DBUtil.SetDouble("UploadTimeOut", 60);
        }
    }

    /// <summary>
    /// Returns the first index at or after from where the byte pattern starts, or -1 when it is not
    /// found.
    /// </summary>
    private static int IndexOf(byte[] data, byte[] what, int from = 0)
    {
        for (int i = from; i <= data.Length - what.Length; i++)
        {
            if (data.AsSpan(i, what.Length).SequenceEqual(what))
            {
                return i;
            }
        }
        return -1;
    }

    private static void SetOss(string bucket)
    {
        TestEnv.Start();
        // The endpoint points at FakeServer's host and port; requests then carry the bucket as the
        // first path segment.
        DBUtil.Set("Endpoint", "127.0.0.1:18481");
        DBUtil.Set("AccessKeyId", "key-id");
        DBUtil.Set("AccessKeySecret", "key-secret");
        DBUtil.Set("BucketName", bucket);
    }

    [Fact]
    public void OssInfoIsTheStoredBucketsOrNull()
    {
        // Only the bucketInfo query on /videos/ succeeds; a missing bucket gets a 404 error body,
        // for which GetOssInfo must give null.
        using var server = new FakeServer(r => r.Path == "/videos/" && r.Query == "?bucketInfo"
            ? (200, "<BucketInfo><Bucket><Name>videos</Name><Location>oss-cn-hangzhou</Location><Owner><ID>1</ID><DisplayName>oss-user</DisplayName></Owner></Bucket></BucketInfo>")
            : (404, "<Error><Code>NoSuchBucket</Code><Message>The specified bucket does not exist.</Message></Error>"));
        SetOss("videos");
        var info = BaseApi.GetOssInfo();
        Assert.Equal("oss-cn-hangzhou", info.Bucket.Location);
        Assert.Equal("oss-user", info.Bucket.Owner.DisplayName);
        SetOss("missing");
        Assert.Null(BaseApi.GetOssInfo());
    }

    [Fact]
    public async Task OssUploadPutsTheFileUnderTheUploadPath()
    {
        var local = Path.Combine(TestEnv.AppData, "oss-video.mp4");
        File.WriteAllText(local, "oss video");
        // The PUT must go to the bucket followed by the upload name as key and carry the file's
        // exact text; any other key gets 403.
        using var server = new FakeServer(r => r.Method == "PUT" && r.Path == "/videos/sid-1/2026-01-01/v2.mp4" && r.Text == "oss video"
            ? (200, "")
            : (403, "<Error><Code>AccessDenied</Code><Message>denied</Message></Error>"));
        SetOss("videos");
        Assert.Equal("OK", await BaseApi.UploadOssFile("sid-1/2026-01-01/v2.mp4", local));
        Assert.NotEqual("OK", await BaseApi.UploadOssFile("sid-1/2026-01-01/other.mp4", local));
    }
}
