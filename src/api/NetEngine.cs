using print_helper.Api.Bean;

namespace print_helper.api;

public static class NetEngine
{
    public static Task<BaseResponse<T>> CloudPrintPostAsync<T>(string path, Dictionary<string, string> body) => throw new NotImplementedException();
}
