using Aliyun.OSS;
using Newtonsoft.Json.Linq;
using print_helper.Api.Bean;

namespace print_helper.api;

public static class BaseApi
{
    public static Task<BaseResponse<PrintHelperConfig>> GetConfig(string pid, string sid, string configKey) => throw new NotImplementedException();
    public static Task<BaseResponse<PrintHelperVersion>> GetVersion(string currentVersion) => throw new NotImplementedException();
    public static Task<BaseResponse<List<PrintHelperVersion>>> GetStabledVersion() => throw new NotImplementedException();
    public static void UploadLog(JArray body, string path) => throw new NotImplementedException();
    public static Task<BaiduToken> GetBaiduToken(string code) => throw new NotImplementedException();
    public static Task<BaiduToken> RefreshBaiduToken(string refreshToken) => throw new NotImplementedException();
    public static Task<BaiduInfo> GetBaiduInfo() => throw new NotImplementedException();
    public static Task<string> UploadBaiduFile(string uploadPath, string localPath) => throw new NotImplementedException();
    public static Task<string> UploadOssFile(string uploadPath, string localPath) => throw new NotImplementedException();
    public static Task<string> UploadFtpFile(string uploadPath, string localPath) => throw new NotImplementedException();
    public static BucketInfo GetOssInfo() => throw new NotImplementedException();
    public static Task<bool> IsFtpConnectionAvailable(string address, string port, string user, string password) => throw new NotImplementedException();
    public static string FtpDownloadVideo(string address, string port, string user, string password, string remotePath, string localPath) => throw new NotImplementedException();
}
