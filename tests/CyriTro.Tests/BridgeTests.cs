/*
 * Drives NativeBridge against an in-process StoreServer on a free local port. Disposing a server
 * and starting another on the same port stands for losing and regaining the connection. Each test
 * records its notifications in its own list.
 */
using System.Net.Http;
using System.Text;
using CyriTro.Services;
using Xunit;

namespace CyriTro.Tests;

public sealed class BridgeTests : DataFolderTest
{
    private readonly int _port=FreePort();
    private readonly List<string> _notes=new();
    /// <summary>
    /// id 0 asks the server to create the product. The second size is inactive, so the public
    /// product list must leave it out.
    /// </summary>
    private const string Pizza="{\"id\":0,\"name\":\"Hawaiana\",\"category\":\"Pizzas\",\"active\":1,\"sort_order\":1,\"sizes\":[{\"name\":\"Chica\",\"price\":99,\"active\":1},{\"name\":\"Grande\",\"price\":180,\"active\":0}],\"image_data\":\"data:image/png;base64,AA==\"}";
    /// <summary>
    /// sold_at is the current time so that "today" counts the sale. The total is 2 × 99 = 198.
    /// </summary>
    private static string Sale=>"{\"total\":198,\"subtotal\":198,\"payment_method\":\"efectivo\",\"paid\":200,\"change_due\":2,\"sold_at\":\""+DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")+
        "\",\"items\":[{\"product_id\":1,\"size_id\":2,\"name\":\"Hawaiana\",\"size_name\":\"Chica\",\"qty\":2,\"unit_price\":99,\"line_total\":198}]}";

    [Fact]
    public async Task ASaleReachesTheServerOnceAndTodayCountsIt()
    {
        using var server=Server(_port);
        var bridge=Bridge(_port,_notes);
        await bridge.HandleAsync("menu.save",Json(Pizza));
        var products=(await bridge.HandleAsync("products",Json("{}")))!["products"]!.AsArray();
        // The server's counter gives the product id 1, Chica id 2 and Grande id 3. products.php
        // drops the inactive Grande and keeps Chica's position 0 as sort_order.
        Assert.Equal("[{\"id\":2,\"name\":\"Chica\",\"price\":99,\"active\":1,\"sort_order\":0}]",products.Single()!["sizes"]!.ToJsonString());
        var sale=await bridge.HandleAsync("sale.save",Json(Sale));
        // Both counts are zero because sale.save already sent the sale and menu.save the product.
        Assert.Equal("{\"sales\":0,\"menu\":0}",(await bridge.HandleAsync("sync",Json("{}")))!.ToJsonString());
        Assert.Equal((string)sale!["local_uuid"]!,(string)server.Sales.Single()["local_uuid"]!);
        Assert.Equal(2,(int)server.Sales.Single()["items"]![0]!["qty"]!);
        // qty is 1 while the item's qty is 2, so it matches the single sale.
        Assert.Equal("{\"total\":198,\"qty\":1}",(await bridge.HandleAsync("today",Json("{}")))!.ToJsonString());
    }

    [Fact]
    public async Task OfflineTheCachedProductsServeAndASaleWaitsForALaterSync()
    {
        var bridge=Bridge(_port,_notes);
        // No server and nothing cached yet, so the failure reaches the caller.
        await Assert.ThrowsAnyAsync<Exception>(()=>bridge.HandleAsync("products",Json("{}")));
        using(var server=Server(_port)){
            await bridge.HandleAsync("menu.save",Json(Pizza));
            await bridge.HandleAsync("products",Json("{}"));
        }
        // The server is gone, so this answer comes from the list cached just before.
        Assert.Equal("Hawaiana",(string)(await bridge.HandleAsync("products",Json("{}")))!["products"]![0]!["name"]!);
        await bridge.HandleAsync("sale.save",Json(Sale));
        // An explicit sync reports the failure, while the sale stays pending.
        await Assert.ThrowsAnyAsync<Exception>(()=>bridge.HandleAsync("sync",Json("{}")));
        using var back=Server(_port);
        // The sale left pending offline is the one sent now.
        Assert.Equal("{\"sales\":1,\"menu\":0}",(await bridge.HandleAsync("sync",Json("{}")))!.ToJsonString());
        Assert.Single(back.Sales);
    }

    [Fact]
    public async Task AMenuProductWaitsOfflineThenTakesTheServersIdAndItsDeleteReachesTheServer()
    {
        var bridge=Bridge(_port,_notes);
        // Saved offline with a null id, the product gets a negative local id.
        var saved=await bridge.HandleAsync("menu.save",Json(Pizza.Replace("\"id\":0","\"id\":null")));
        var localId=(long)saved!["id"]!;
        Assert.True(localId<0);
        Assert.Equal(localId,(long)(await bridge.HandleAsync("menu",Json("{}")))!["products"]![0]!["id"]!);
        using var server=Server(_port);
        // Still under its local id, the edit renames the product and asks for the image to be
        // removed.
        var edit=Pizza.Replace("\"id\":0","\"id\":"+localId).Replace("Hawaiana","Pepperoni").Replace("\"image_data\":\"data:image/png;base64,AA==\"","\"remove_image\":true");
        await bridge.HandleAsync("menu.save",Json(edit));
        var menu=(await bridge.HandleAsync("menu",Json("{}")))!["products"]!.AsArray();
        var id=(long)server.Menu.Single()["id"]!;
        // The menu now carries the server's id in place of the local one, with the edited name.
        Assert.Equal((id,"Pepperoni"),((long)menu.Single()!["id"]!,(string)menu.Single()!["name"]!));
        Assert.Null(server.Menu.Single()["image"]);
        var sizeId=(long)server.Menu.Single()["sizes"]![0]!["id"]!;
        // A size sent with its existing positive id keeps it on the server.
        var kept=await bridge.HandleAsync("menu.save",Json("{\"id\":"+id+",\"name\":\"Pepperoni\",\"sizes\":[{\"id\":"+sizeId+",\"name\":\"Chica\",\"price\":110,\"active\":1}]}"));
        Assert.Equal(sizeId,(long)kept!["sizes"]![0]!["id"]!);
        Assert.Equal("{\"ok\":true}",(await bridge.HandleAsync("menu.delete",Json("{\"id\":"+id+"}")))!.ToJsonString());
        Assert.Empty(server.Menu);
        Assert.Empty((await bridge.HandleAsync("menu",Json("{}")))!["products"]!.AsArray());
    }

    [Fact]
    public async Task ANewOrderIsNotifiedOnce()
    {
        using var server=Server(_port);
        var bridge=Bridge(_port,_notes);
        using var http=new HttpClient();
        (await http.PostAsync($"http://127.0.0.1:{_port}/api/order-create.php",new StringContent("{\"customer\":\"Ana\",\"items\":[{\"name\":\"Hawaiana\",\"qty\":2,\"price\":99}]}",Encoding.UTF8,"application/json"))).EnsureSuccessStatusCode();
        var orders=(await bridge.HandleAsync("orders",Json("{}")))!["orders"]!.AsArray();
        // The server totals qty × price, 2 × 99 = 198.
        Assert.Equal(198,(double)orders.Single()!["total"]!);
        await bridge.HandleAsync("orders",Json("{}"));
        // The second fetch added no notification.
        Assert.Equal([$"Nuevo pedido #{orders[0]!["id"]}"],_notes);
    }

    [Fact]
    public async Task AWrongKeyAndAnUnknownActionFail()
    {
        using var server=Server(_port);
        var bridge=Bridge(_port,_notes,"wrong-key");
        // The server's 401 error text becomes the exception message through ApiClient.
        Assert.Equal("Clave de API inválida.",(await Assert.ThrowsAnyAsync<Exception>(()=>bridge.HandleAsync("orders",Json("{}")))).Message);
        Assert.Equal("Acción desconocida: nope",(await Assert.ThrowsAnyAsync<Exception>(()=>bridge.HandleAsync("nope",Json("{}")))).Message);
    }
}
