using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using CyriTro.Services;
using StoreApi;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization=true)]

namespace CyriTro.Tests;

/// <summary>
/// Each test gets a data folder of its own, so config, trial, licence and database start empty.
/// </summary>
public abstract class DataFolderTest
{
    protected readonly string Folder=Path.Combine(Path.GetTempPath(),"cyritro-"+Guid.NewGuid().ToString("N"));
    protected string DataFile(string name)=>Path.Combine(Folder,"CyriTro",name);
    protected DataFolderTest(){Environment.SetEnvironmentVariable("XDG_DATA_HOME",Folder);}

    protected static int FreePort()
    {
        var listener=new TcpListener(IPAddress.Loopback,0);listener.Start();
        var port=((IPEndPoint)listener.LocalEndpoint).Port;listener.Stop();return port;
    }
    protected static StoreServer Server(int port)=>new($"http://127.0.0.1:{port}/","store-key");
    // Joined as MainForm joins it, with the settings that setup saves.
    protected static NativeBridge Bridge(int port,List<string> notes,string key="store-key")
    {
        var config=new ConfigService();
        config.SaveProvisioning($"http://127.0.0.1:{port}/",key,"donjose","Pizzería Don José");
        return new NativeBridge(config,new LocalDatabase(),new ApiClient(config.Config),(title,_)=>notes.Add(title));
    }
    protected static JsonElement Json(string json)=>JsonDocument.Parse(json).RootElement;
}
