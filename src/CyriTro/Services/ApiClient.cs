/*
 * Sends requests to the store API and hands back each reply's parsed JSON root. Every public call
 * goes through SendAsync, which builds the URL from the configured base, adds the key header and
 * serializes the body. It then accepts the reply only when the HTTP status succeeds and the JSON
 * carries "ok": true. A body that is not JSON fails with just the status code, so callers see a
 * plain Exception either way.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyriTro.Services;

/// <summary>
/// Calls the store's web API under AppConfig.ApiBaseUrl with AppConfig.ApiKey. A failed status or
/// a reply with ok false throws with the server's error text.
/// </summary>
public sealed class ApiClient : IDisposable
{
    private readonly AppConfig _config;
    private readonly HttpClient _http=new HttpClient{Timeout=TimeSpan.FromSeconds(15)};

    public ApiClient(AppConfig config){_config=config;}

    public Task<JsonElement> GetProductsAsync()=>SendAsync(HttpMethod.Get,"api/products.php",null);
    public Task<JsonElement> GetMenuAsync()=>SendAsync(HttpMethod.Get,"api/menu.php",null);
    public Task<JsonElement> GetOrdersAsync()=>SendAsync(HttpMethod.Get,"api/orders.php",null);
    public Task<JsonElement> SendSaleAsync(JsonNode sale)=>SendAsync(HttpMethod.Post,"api/sales.php",sale);
    public Task<JsonElement> DeleteMenuProductAsync(JsonNode change)=>SendAsync(HttpMethod.Post,"api/menu-delete.php",change);
    /// <summary>
    /// Returns the server's id of the product, new when the change carries id 0.
    /// </summary>
    public async Task<long> SaveMenuProductAsync(JsonNode change)=>(await SendAsync(HttpMethod.Post,"api/menu-save.php",change)).GetProperty("id").GetInt64();

    private async Task<JsonElement> SendAsync(HttpMethod method,string path,JsonNode? body)
    {
        using var request=new HttpRequestMessage(method,new Uri(new Uri(_config.ApiBaseUrl.TrimEnd('/')+"/"),path));
        request.Headers.Add("X-Api-Key",_config.ApiKey);
        if(body!=null)request.Content=new StringContent(body.ToJsonString(),Encoding.UTF8,"application/json");
        using var response=await _http.SendAsync(request);
        var text=await response.Content.ReadAsStringAsync();
        JsonElement root;
        // Clone is required because the JsonDocument is disposed when this block ends, and an
        // uncloned root would point into its released buffer.
        try{using var doc=JsonDocument.Parse(text);root=doc.RootElement.Clone();}
        catch(JsonException){throw new Exception($"Respuesta inválida del servidor ({(int)response.StatusCode}).");}
        // A 200 reply without "ok": true also throws. When the reply has no "error" property, the
        // message falls back to the status code.
        if(!response.IsSuccessStatusCode||!root.TryGetProperty("ok",out var ok)||ok.ValueKind!=JsonValueKind.True)
            throw new Exception(root.TryGetProperty("error",out var error)?error.GetString():$"Error del servidor ({(int)response.StatusCode}).");
        return root;
    }
    public void Dispose()=>_http.Dispose();
}
