using Newtonsoft.Json;
using print_helper.Api.Bean;
using System.Net.Http;
using System.Text;

namespace print_helper.api;

/// <summary>
/// Cloud print requests to the helper's server (BaseApi.serverUrl).
/// </summary>
public static class NetEngine
{
    /// <summary>
    /// Posts the fields as JSON; throws when the server cannot be reached or fails, so the callers
    /// treat it as unavailable.
    /// </summary>
    public static async Task<BaseResponse<T>> CloudPrintPostAsync<T>(string path, Dictionary<string, string> body)
    {
        var content = new StringContent(JsonConvert.SerializeObject(body), Encoding.UTF8, "application/json");
        using var response = await BaseApi.client.PostAsync(BaseApi.serverUrl + path, content);
        response.EnsureSuccessStatusCode();
        return JsonConvert.DeserializeObject<BaseResponse<T>>(await response.Content.ReadAsStringAsync());
    }
}
