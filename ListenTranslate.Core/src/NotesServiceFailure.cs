/*
 * Turns a non-200 reply from the notes service into an exception. Its message is a header line
 * giving status, recognized provider code, model and host, followed by a localized reason. The
 * code comes from the JSON body and is kept only if it matches a fixed list.
 */
using System.Text.Json;
namespace ListenTranslate.Core;
public sealed class NotesServiceFailure : InvalidOperationException
{
    public int StatusCode { get; }
    public string? ProviderCode { get; }
    public string Host { get; } public string Model { get; }
    public NotesServiceFailure(int status, byte[] body, string host, string model)
        : this(status, ParseCode(body), host, model) { }
    private NotesServiceFailure(int status, string? code, string host, string model)
        : base(Describe(status, code, host, model))
    { StatusCode = status; ProviderCode = code; Host = host; Model = model; }
    /// <summary>
    /// Looks for error.code, then a top-level code, and returns the list's own spelling of a
    /// case-insensitive match; unknown codes and bodies that are not valid JSON give null, so the
    /// header omits the code.
    /// </summary>
    private static string? ParseCode(byte[] body)
    {
        try
        {
            using var document = JsonDocument.Parse(body);
            var code = JsonFields.String(JsonFields.Child(document.RootElement, "error"),
                "code") ?? JsonFields.String(document.RootElement, "code");
            return new[]
            {
                "AccessDenied.Unpurchased", "Model.AccessDenied",
                "Workspace.AccessDenied", "Endpoint.AccessDenied", "App.AccessDenied",
                "AccessDenied", "access_denied", "AllocationQuota.FreeTierOnly",
                "InvalidApiKey", "invalid_api_key", "ModelNotFound", "model_not_found",
                "InsufficientBalance", "Arrearage"
            }.FirstOrDefault(x => x.Equals(code, StringComparison.OrdinalIgnoreCase));
        }
        catch (JsonException) { return null; }
    }
    private static string Describe(int status, string? code, string host, string model)
    {
        // Specific access and quota codes take precedence over the status; all other codes, even
        // recognized ones, fall back to the status-based text. Example: 401 with invalid_api_key
        // gives "HTTP 401 · invalid_api_key · model · host" and the key-check reason.
        var reason = code switch
        {
            "AccessDenied.Unpurchased" => Localizer.T("笔记模型服务未开通，请到所选地域的百炼控制台检查。"),
            "Model.AccessDenied" or "Workspace.AccessDenied" or "App.AccessDenied" =>
                Localizer.T("当前密钥或业务空间无权调用笔记模型，请检查模型访问权限。"),
            "AllocationQuota.FreeTierOnly" =>
                Localizer.T("笔记模型免费额度已用完，当前账号禁止超额调用。"),
            _ => status is 401 ? Localizer.T("笔记密钥验证失败，请检查密钥与所选地域是否匹配。") :
                 status is 403 ? Localizer.T("笔记服务拒绝访问，请检查同地域模型权限、密钥访问范围和服务开通状态。") :
                 status is 429 ? Localizer.T("笔记服务请求过多，请稍后重试。") :
                 Localizer.T("笔记请求未成功，文字记录已保留。")
        };
        return "HTTP " + status + (code == null ? "" : " · " + code) +
            " · " + model + " · " + host + "\n" + reason;
    }
}
