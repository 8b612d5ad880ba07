using Aliyun.OSS;
using FluentFTP;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using print_helper.Api.Bean;
using print_helper.util;
using System.Configuration;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;

namespace print_helper.api;

/// <summary>
/// Calls to the helper's own server (settings, versions, log upload) and to the video storages
/// (Baidu cloud drive, Aliyun OSS, FTP). The addresses come from the Network settings in
/// App.config.
/// </summary>
public static class BaseApi
{
    /// <summary>
    /// The helper's own server: the API and cloud print.
    /// </summary>
    internal static readonly string serverUrl = Setting("serverUrl", "https://print-gateway.example");
    private static readonly string baiduOAuthUrl = Setting("baiduOAuthUrl", "https://openapi.baidu.com");
    private static readonly string baiduPanUrl = Setting("baiduPanUrl", "https://pan.baidu.com");
    private static readonly string baiduPcsUrl = Setting("baiduPcsUrl", "https://d.pcs.baidu.com");

    // The app's key and secret, placeholders as in AddVideoAuth's authorize URL.
    private const string baiduClientId = "YOUR_CLIENT_ID";
    private const string baiduClientSecret = "YOUR_CLIENT_SECRET";
    // The cloud drive folder of this app; VedioDevice's links point into it.
    private const string baiduAppFolder = "/apps/助手/";
    private const int baiduBlockSize = 4 * 1024 * 1024;

    internal static readonly HttpClient client = new HttpClient();

    private static string Setting(string key, string defaultValue)
    {
        string value = ConfigurationManager.AppSettings[key];
        return string.IsNullOrEmpty(value) ? defaultValue : value.TrimEnd('/');
    }

    /// <summary>
    /// The reply of the helper's server, or null when the request failed.
    /// </summary>
    private static async Task<BaseResponse<T>> GetAsync<T>(string path)
    {
        try
        {
            string text = await client.GetStringAsync(serverUrl + path);
            return JsonConvert.DeserializeObject<BaseResponse<T>>(text);
        }
        catch (Exception e)
        {
            Logger.Log(LogType.FILE, "请求服务失败" + path + ":" + e.Message);
            return null;
        }
    }

    public static Task<BaseResponse<PrintHelperConfig>> GetConfig(string pid, string sid, string configKey)
    {
        return GetAsync<PrintHelperConfig>("/openapi/getConfig?pid=" + Uri.EscapeDataString(pid) + "&sid=" + Uri.EscapeDataString(sid)
            + "&configKey=" + Uri.EscapeDataString(configKey));
    }

    /// <summary>
    /// Success means the server has a newer version than currentVersion; otherwise msg says why.
    /// </summary>
    public static Task<BaseResponse<PrintHelperVersion>> GetVersion(string currentVersion)
    {
        return GetAsync<PrintHelperVersion>("/openapi/checkVersion?version=" + Uri.EscapeDataString(currentVersion));
    }

    public static Task<BaseResponse<List<PrintHelperVersion>>> GetStabledVersion()
    {
        return GetAsync<List<PrintHelperVersion>>("/openapi/getStableVersions");
    }

    /// <summary>
    /// Posts the rows and throws when they were not accepted, so the caller keeps them.
    /// </summary>
    public static void UploadLog(JArray body, string path)
    {
        var content = new StringContent(body.ToString(Formatting.None), Encoding.UTF8, "application/json");
        using var response = client.PostAsync(serverUrl + path, content).GetAwaiter().GetResult();
        response.EnsureSuccessStatusCode();
        var result = JsonConvert.DeserializeObject<BaseResponse<object>>(response.Content.ReadAsStringAsync().GetAwaiter().GetResult());
        if (result == null || !result.Success())
        {
            throw new Exception("上传失败:" + result?.code + result?.msg);
        }
    }

    public static Task<BaiduToken> GetBaiduToken(string code)
    {
        return BaiduTokenAsync("grant_type=authorization_code&code=" + Uri.EscapeDataString(code) + "&redirect_uri=oob");
    }

    public static Task<BaiduToken> RefreshBaiduToken(string refreshToken)
    {
        return BaiduTokenAsync("grant_type=refresh_token&refresh_token=" + Uri.EscapeDataString(refreshToken ?? ""));
    }

    /// <summary>
    /// A refused request answers with error and error_description set.
    /// </summary>
    private static async Task<BaiduToken> BaiduTokenAsync(string grant)
    {
        using var response = await client.GetAsync(baiduOAuthUrl + "/oauth/2.0/token?" + grant
            + "&client_id=" + baiduClientId + "&client_secret=" + baiduClientSecret);
        return JsonConvert.DeserializeObject<BaiduToken>(await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// The account name with used and total space in GB; the name stays empty when the drive
    /// refuses the stored token.
    /// </summary>
    public static async Task<BaiduInfo> GetBaiduInfo()
    {
        var baiduInfo = new BaiduInfo();
        string accessToken = Uri.EscapeDataString(DBUtil.GetValue("", "baiduAccessToken"));
        var userInfo = JsonConvert.DeserializeObject<BaiduUserInfo>(
            await client.GetStringAsync(baiduPanUrl + "/rest/2.0/xpan/nas?method=uinfo&access_token=" + accessToken));
        var quota = JsonConvert.DeserializeObject<BaiduQuota>(
            await client.GetStringAsync(baiduPanUrl + "/api/quota?checkfree=1&checkexpire=1&access_token=" + accessToken));
        if (userInfo == null || !"0".Equals(userInfo.errno) || quota == null || !"0".Equals(quota.errno))
        {
            Logger.Log("获取百度网盘信息失败:" + userInfo?.errmsg);
            return baiduInfo;
        }
        baiduInfo.baidu_name = userInfo.baidu_name;
        baiduInfo.used = Math.Round(quota.used / 1073741824m, 2);
        baiduInfo.total = Math.Round(quota.total / 1073741824m, 2);
        return baiduInfo;
    }

    /// <summary>
    /// Precreate, the 4 MB blocks, then create, under the app folder. "OK" on success, else the
    /// reason.
    /// </summary>
    public static async Task<string> UploadBaiduFile(string uploadPath, string localPath)
    {
        try
        {
            string accessToken = Uri.EscapeDataString(DBUtil.GetValue("", "baiduAccessToken"));
            string remotePath = baiduAppFolder + uploadPath;
            // 上传超时 (UploadTimeOut, seconds) bounds each of the upload's requests.
            TimeSpan timeout = TimeSpan.FromSeconds(Convert.ToDouble(DBUtil.GetValue("60", "UploadTimeOut")));
            using var file = File.OpenRead(localPath);
            byte[] block = new byte[baiduBlockSize];
            var blockList = new JArray();
            int read;
            while ((read = await file.ReadAtLeastAsync(block, baiduBlockSize, false)) > 0)
            {
                blockList.Add(Convert.ToHexString(MD5.HashData(block.AsSpan(0, read))).ToLowerInvariant());
            }
            var fields = new Dictionary<string, string>
            {
                { "path", remotePath },
                { "size", file.Length.ToString() },
                { "isdir", "0" },
                { "block_list", blockList.ToString(Formatting.None) },
                { "rtype", "3" },
            };
            var precreate = await BaiduFilePostAsync("precreate", accessToken, new Dictionary<string, string>(fields) { { "autoinit", "1" } }, timeout);
            if (!"0".Equals(precreate["errno"]?.ToString()))
            {
                return "百度网盘预上传失败:" + precreate;
            }
            string uploadId = precreate["uploadid"]?.ToString();
            foreach (var partseq in precreate["block_list"] ?? new JArray())
            {
                int index = (int)partseq;
                file.Position = (long)index * baiduBlockSize;
                read = await file.ReadAtLeastAsync(block, baiduBlockSize, false);
                var part = new MultipartFormDataContent();
                part.Add(new ByteArrayContent(block, 0, read), "file", "file");
                using var cancel = new CancellationTokenSource(timeout);
                using var response = await client.PostAsync(baiduPcsUrl + "/rest/2.0/pcs/superfile2?method=upload&type=tmpfile&access_token=" + accessToken
                    + "&path=" + Uri.EscapeDataString(remotePath) + "&uploadid=" + Uri.EscapeDataString(uploadId) + "&partseq=" + index, part, cancel.Token);
                if (!response.IsSuccessStatusCode)
                {
                    return "百度网盘分片上传失败:" + await response.Content.ReadAsStringAsync();
                }
            }
            var create = await BaiduFilePostAsync("create", accessToken, new Dictionary<string, string>(fields) { { "uploadid", uploadId } }, timeout);
            if (!"0".Equals(create["errno"]?.ToString()))
            {
                return "百度网盘创建文件失败:" + create;
            }
            Logger.Log(LogType.FILE, "百度网盘上传成功:" + create.ToObject<BaiduUpload>().path);
            return "OK";
        }
        catch (Exception e)
        {
            Logger.Log("百度网盘上传失败" + e.Message);
            return e.Message;
        }
    }

    private static async Task<JObject> BaiduFilePostAsync(string method, string accessToken, Dictionary<string, string> fields, TimeSpan timeout)
    {
        using var cancel = new CancellationTokenSource(timeout);
        using var response = await client.PostAsync(baiduPanUrl + "/rest/2.0/xpan/file?method=" + method + "&access_token=" + accessToken,
            new FormUrlEncodedContent(fields), cancel.Token);
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    private static OssClient OssClient()
    {
        return new OssClient(DBUtil.GetValue("", "Endpoint"), DBUtil.GetValue("", "AccessKeyId"), DBUtil.GetValue("", "AccessKeySecret"));
    }

    /// <summary>
    /// The object key is the upload path, as in VedioDevice's link.
    /// </summary>
    public static Task<string> UploadOssFile(string uploadPath, string localPath)
    {
        return Task.Run(() =>
        {
            try
            {
                OssClient().PutObject(DBUtil.GetValue("", "BucketName"), uploadPath, localPath);
                return "OK";
            }
            catch (Exception e)
            {
                Logger.Log("阿里云上传失败" + e.Message);
                return e.Message;
            }
        });
    }

    /// <summary>
    /// The stored bucket's info, or null when it cannot be read.
    /// </summary>
    public static BucketInfo GetOssInfo()
    {
        try
        {
            return OssClient().GetBucketInfo(DBUtil.GetValue("", "BucketName"));
        }
        catch (Exception e)
        {
            Logger.Log("获取阿里云信息失败" + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Uploads to /{FtpUserName}/{date}/{file name}, the link VedioDevice builds: the upload path
    /// with its first folder (the sid) replaced by the user name.
    /// </summary>
    public static async Task<string> UploadFtpFile(string uploadPath, string localPath)
    {
        try
        {
            string userName = DBUtil.GetValue("", "FtpUserName");
            string remotePath = "/" + userName + uploadPath.Substring(uploadPath.IndexOf('/'));
            using var ftp = new AsyncFtpClient(DBUtil.GetValue("", "FtpAddress"), userName, DBUtil.GetValue("", "FtpPassWord"),
                Convert.ToInt32(DBUtil.GetValue("21", "FtpPort")));
            await ftp.Connect();
            var status = await ftp.UploadFile(localPath, remotePath, FtpRemoteExists.Overwrite, true);
            await ftp.Disconnect();
            return status == FtpStatus.Success ? "OK" : "FTP上传失败:" + status;
        }
        catch (Exception e)
        {
            Logger.Log("FTP上传失败" + e.Message);
            return e.Message;
        }
    }

    public static async Task<bool> IsFtpConnectionAvailable(string address, string port, string user, string password)
    {
        try
        {
            using var ftp = new AsyncFtpClient(address, user, password, Convert.ToInt32(port));
            await ftp.Connect();
            bool connected = ftp.IsConnected;
            await ftp.Disconnect();
            return connected;
        }
        catch (Exception e)
        {
            Logger.Log("FTP连接失败" + e.Message);
            return false;
        }
    }

    /// <summary>
    /// The local path of the downloaded file, or "" when the download failed.
    /// </summary>
    public static string FtpDownloadVideo(string address, string port, string user, string password, string remotePath, string localPath)
    {
        try
        {
            using var ftp = new FtpClient(address, user, password, Convert.ToInt32(port));
            ftp.Connect();
            var status = ftp.DownloadFile(localPath, remotePath);
            ftp.Disconnect();
            return status == FtpStatus.Success ? localPath : "";
        }
        catch (Exception e)
        {
            Logger.Log("FTP下载失败" + e.Message);
            return "";
        }
    }
}
