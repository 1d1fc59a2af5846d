/*
 * Dispatches named actions from the page to the local database, the store API or both, and returns
 * JSON for the reply. Writes go to LocalDatabase first and are then pushed by SyncSalesAsync and
 * SyncMenuAsync, which drain the pending queues in order and mark each item as synced. Reads fall
 * back to the local copy when the API fails, except for orders. Exceptions leave HandleAsync and
 * become the page's error.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace CyriTro.Services;

/// <summary>
/// Answers the page's messages. Sales and menu changes are kept locally first and then sent to
/// the store, so a failed send leaves them pending for a later sync.
/// </summary>
public sealed class NativeBridge
{
    private readonly ConfigService _config;
    private readonly LocalDatabase _db;
    private readonly ApiClient _api;
    private readonly Action<string,string> _notify;
    // One sync at a time, or a queued new product could be sent twice and created twice.
    private readonly SemaphoreSlim _syncing=new(1,1);

    public NativeBridge(ConfigService config,LocalDatabase db,ApiClient api,Action<string,string> notify)
    {
        _config=config;_db=db;_api=api;_notify=notify;
    }

    /// <summary>
    /// An unknown action throws InvalidOperationException, whose message is shown to the page.
    /// </summary>
    public async Task<JsonNode?> HandleAsync(string action,JsonElement payload)
    {
        switch(action){
            case "config":
                return new JsonObject{["business_name"]=_config.Config.BusinessName,["store_slug"]=_config.Config.StoreSlug,["store_status"]=_config.Config.StoreStatus};
            case "products":
                try{
                    var products=await _api.GetProductsAsync();
                    // The list is cached only after a successful fetch, so the fallback below
                    // serves the last good list.
                    _db.CacheProducts(products);
                    return JsonNode.Parse(products.GetRawText());
                }catch{
                    // Offline, the last cached list is used. With none cached the failure goes to the page.
                    var cached=_db.GetCachedProducts();
                    if(cached==null)throw;
                    return cached;
                }
            case "sale.save":
                var sale=_db.SaveSale(payload);
                // TrySyncAsync swallows failures, so an offline sale is still returned to the page
                // as saved, and it stays pending.
                await TrySyncAsync();
                return sale;
            case "sync":
                // Unlike the automatic syncs, an explicit sync lets a failure reach the page.
                // Sales go before the menu, and each count is the number sent in this call.
                return new JsonObject{["sales"]=await SyncSalesAsync(),["menu"]=await SyncMenuAsync()};
            case "today":
                return _db.GetLocalToday();
            case "menu":
                try{
                    // Pending menu changes are pushed before fetching so the fetched menu already
                    // reflects them. A failure in either step falls back to the local menu.
                    await SyncMenuAsync();
                    var menu=await _api.GetMenuAsync();
                    _db.CacheMenu(menu);
                    return JsonNode.Parse(menu.GetRawText());
                }catch{return _db.GetLocalMenu();}
            case "menu.save":
                // The product sits in the cached menu, so a copy goes back to the page.
                var product=_db.SaveLocalMenuProduct(payload).DeepClone();
                await TrySyncAsync();
                return product;
            case "menu.delete":
                _db.DeleteLocalMenuProduct(payload.GetProperty("id").GetInt64());
                await TrySyncAsync();
                return new JsonObject{["ok"]=true};
            case "orders":
                // There is no offline fallback here. A failed fetch always reaches the page.
                var orders=await _api.GetOrdersAsync();
                foreach(var order in orders.GetProperty("orders").EnumerateArray()){
                    var id=order.GetProperty("id").GetInt64();
                    // Seen ids are stored locally, so each order triggers one notification across
                    // fetches. The id is marked after notifying.
                    if(_db.IsOrderSeen(id))continue;
                    _notify($"Nuevo pedido #{id}",$"{order.GetProperty("customer")} · ${order.GetProperty("total")}");
                    _db.MarkOrderSeen(id);
                }
                return JsonNode.Parse(orders.GetRawText());
            default:
                throw new InvalidOperationException("Acción desconocida: "+action);
        }
    }

    private async Task TrySyncAsync()
    {
        // A failure while sending sales skips the menu sync too until the next attempt.
        try{await SyncSalesAsync();await SyncMenuAsync();}catch{}
    }
    private async Task<int> SyncSalesAsync()
    {
        // The lock is held for the whole loop, and the two sync methods take it separately, never
        // nested.
        await _syncing.WaitAsync();
        try{
            var sent=0;
            foreach(var sale in _db.GetPendingSales()){
                // A failed send throws out of the loop. This and later sales stay pending, while
                // those already sent remain marked.
                await _api.SendSaleAsync(sale!);
                _db.MarkSynced(sale!["local_uuid"]!.GetValue<string>());
                sent++;
            }
            return sent;
        }finally{_syncing.Release();}
    }
    private async Task<int> SyncMenuAsync()
    {
        await _syncing.WaitAsync();
        try{
            var sent=0;
            foreach(var change in _db.GetPendingMenuChanges()){
                var key=change!["entity_key"]!.GetValue<string>();
                var payload=change["payload"]!;
                // A delete is marked with id 0. A save passes the id the server returned to
                // MarkMenuChangeSynced.
                if(change["operation"]!.GetValue<string>()=="delete"){await _api.DeleteMenuProductAsync(payload);_db.MarkMenuChangeSynced(key,0);}
                else _db.MarkMenuChangeSynced(key,await _api.SaveMenuProductAsync(payload));
                sent++;
            }
            return sent;
        }finally{_syncing.Release();}
    }
}
