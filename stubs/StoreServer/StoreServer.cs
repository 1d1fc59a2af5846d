// Stand-in for the store's web API, which is not part of this program: a small HttpListener
// server that keeps the menu, sales and orders in memory. Run as `StoreServer.exe PREFIX KEY`, or
// start it in-process with new StoreServer(prefix, key).
using System.Net;
using System.Text;
using System.Text.Json.Nodes;

namespace StoreApi;

public sealed class StoreServer : IDisposable
{
    private readonly HttpListener _listener=new();
    private readonly string _key;
    private long _nextId=1;
    public List<JsonObject> Menu { get; }=new();
    public List<JsonObject> Sales { get; }=new();
    public List<JsonObject> Orders { get; }=new();

    public StoreServer(string prefix,string key)
    {
        _key=key;
        _listener.Prefixes.Add(prefix);
        _listener.Start();
        new Thread(Listen){IsBackground=true}.Start();
    }

    public static void Main(string[] args)
    {
        using var server=new StoreServer(args[0],args[1]);
        Console.WriteLine("Servidor de la tienda en "+args[0]);
        Thread.Sleep(Timeout.Infinite);
    }

    private void Listen()
    {
        while(true){
            HttpListenerContext context;
            try{context=_listener.GetContext();}catch{return;}
            ThreadPool.QueueUserWorkItem(_=>Answer(context));
        }
    }

    private void Answer(HttpListenerContext context)
    {
        int status=200;JsonObject reply;
        try{
            var path=context.Request.Url!.AbsolutePath;
            var body=context.Request.HasEntityBody ? JsonNode.Parse(new StreamReader(context.Request.InputStream,Encoding.UTF8).ReadToEnd()) as JsonObject : null;
            // The public order page places orders without the store's key.
            if(context.Request.Headers["X-Api-Key"]!=_key&&!path.EndsWith("/order-create.php")){status=401;reply=Error("Clave de API inválida.");}
            else lock(this){reply=Route(path,body??new JsonObject());}
            if(reply["ok"]?.GetValue<bool>()==false&&status==200)status=404;
        }catch(Exception exception){status=400;reply=Error(exception.Message);}
        var bytes=Encoding.UTF8.GetBytes(reply.ToJsonString());
        context.Response.StatusCode=status;context.Response.ContentType="application/json; charset=utf-8";
        context.Response.OutputStream.Write(bytes,0,bytes.Length);
        context.Response.Close();
    }

    private JsonObject Route(string path,JsonObject body)
    {
        switch(path.Substring(path.LastIndexOf('/')+1)){
            case "menu.php":
                return Ok(new JsonObject{["products"]=new JsonArray(Menu.Select(p=>p.DeepClone()).ToArray())});
            case "products.php":
                var products=Menu.Where(p=>On(p["active"])).Select(p=>{
                    var product=p.DeepClone().AsObject();
                    product["sizes"]=new JsonArray(p["sizes"]!.AsArray().Where(s=>On(s!["active"])).Select(s=>s!.DeepClone()).ToArray());
                    return (JsonNode)product;
                });
                return Ok(new JsonObject{["products"]=new JsonArray(products.ToArray())});
            case "menu-save.php":
                var id=(long)body["id"]!;
                var old=Menu.FirstOrDefault(p=>(long)p["id"]! ==id);
                if(id!=0&&old==null)return Error("Producto no encontrado.");
                var image=(string?)body["image_data"];
                var saved=new JsonObject{
                    ["id"]=id==0 ? _nextId++ : id,["name"]=body["name"]?.DeepClone(),["description"]=body["description"]?.DeepClone(),
                    ["category"]=body["category"]?.DeepClone(),["active"]=body["active"]?.DeepClone(),["sort_order"]=body["sort_order"]?.DeepClone(),
                    ["image"]=!string.IsNullOrEmpty(image) ? image : body["remove_image"]?.GetValue<bool>()==true ? null : old?["image"]?.DeepClone(),
                    ["sizes"]=new JsonArray(body["sizes"]!.AsArray().Select((s,i)=>(JsonNode)new JsonObject{
                        ["id"]=(long?)s!["id"]>0 ? (long)s["id"]! : _nextId++,["name"]=s["name"]?.DeepClone(),["price"]=s["price"]?.DeepClone(),["active"]=s["active"]?.DeepClone(),["sort_order"]=i}).ToArray())
                };
                if(old!=null)Menu[Menu.IndexOf(old)]=saved;else Menu.Add(saved);
                return Ok(new JsonObject{["id"]=saved["id"]!.DeepClone()});
            case "menu-delete.php":
                Menu.RemoveAll(p=>(long)p["id"]! ==(long)body["id"]!);
                return Ok(new JsonObject());
            case "sales.php":
                // A sale sent again after a lost reply is stored once.
                if(!Sales.Any(s=>(string?)s["local_uuid"]==(string?)body["local_uuid"]))Sales.Add(body);
                return Ok(new JsonObject());
            case "order-create.php":
                var items=body["items"]!.AsArray();
                var order=new JsonObject{["id"]=_nextId++,["customer"]=body["customer"]?.DeepClone(),
                    ["total"]=items.Sum(i=>(double)i!["qty"]!*(double)i["price"]!),["items"]=items.DeepClone(),["created_at"]=DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")};
                Orders.Add(order);
                return Ok(new JsonObject{["id"]=order["id"]!.DeepClone()});
            case "orders.php":
                return Ok(new JsonObject{["orders"]=new JsonArray(Orders.Select(o=>o.DeepClone()).ToArray())});
            default:
                return Error("No encontrado: "+path);
        }
    }

    private static bool On(JsonNode? value)=>value?.ToString() is not (null or "0" or "false");
    private static JsonObject Ok(JsonObject reply){reply["ok"]=true;return reply;}
    private static JsonObject Error(string message)=>new(){["ok"]=false,["error"]=message};

    public void Dispose()=>_listener.Close();
}
