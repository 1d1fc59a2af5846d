/*
 * Hosts the main interface as local HTML inside WebView2 and relays requests from the page to a
 * native bridge. The constructor wires configuration, local database, API client and bridge
 * together. It defers browser setup to the Load event because creating the WebView2 environment is
 * asynchronous. Setup maps the app folder to a virtual host, injects a license summary as a global
 * script variable, and subscribes to page messages before navigating. Each reply carries the
 * request's id so the page can match it to its request, and bridge notifications appear as tray
 * balloon tips.
 */
using System;
using System.Drawing;
using System.IO;
using System.Media;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using CyriTro.Services;

namespace CyriTro;

public sealed class MainForm : Form
{
    private readonly NotifyIcon _notifyIcon;
    private readonly ConfigService _configService;
    private readonly LocalDatabase _db;
    private readonly ApiClient _api;
    private readonly NativeBridge _bridge;
    private readonly WebView2 _webView = new WebView2 { Dock=DockStyle.Fill };

    public MainForm()
    {
        Text="FornoPOS"; StartPosition=FormStartPosition.CenterScreen; Width=1440; Height=900; MinimumSize=new Size(1050,700); BackColor=Color.FromArgb(243,241,237);
        var iconPath=Path.Combine(AppContext.BaseDirectory,"fornopos.ico");
        if(File.Exists(iconPath)) Icon=new Icon(iconPath);
        // The tray icon is what displays balloon notifications. It falls back to the stock
        // application icon when the icon file is absent.
        _notifyIcon=new NotifyIcon{Icon=File.Exists(iconPath)?new Icon(iconPath):SystemIcons.Application,Text="FornoPOS",Visible=true};

        _configService = new ConfigService();
        _db = new LocalDatabase();
        _api = new ApiClient(_configService.Config);
        // ShowNotification moves itself onto the UI thread, so the bridge can call it from any
        // thread.
        _bridge = new NativeBridge(_configService, _db, _api, ShowNotification);
        Controls.Add(_webView);
        Load += async (_, _) => await InitializeWebViewAsync();
        FormClosed += (_, _) => { _notifyIcon.Visible = false; _notifyIcon.Dispose(); _api.Dispose(); };
    }
    private async Task InitializeWebViewAsync()
    {
        try
        {
            // The browser profile is kept in a per-user folder under local application data, which
            // is created before the environment uses it.
            var userData=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CyriTro","WebView2");
            Directory.CreateDirectory(userData);
            var environment = await CoreWebView2Environment.CreateAsync(null, userData);
            await _webView.EnsureCoreWebView2Async(environment);
            string root=Path.Combine(AppContext.BaseDirectory,"app");
            if(!Directory.Exists(root))throw new DirectoryNotFoundException("No se encontró la interfaz HTML: "+root);
            _webView.CoreWebView2.SetVirtualHostNameToFolderMapping("app.taldelix.local",root,CoreWebView2HostResourceAccessKind.Allow);

            var licenses=new LicenseService();
            var license=licenses.Validate();
            // Trial status is queried only when no valid license exists, so trial stays null for
            // licensed installs.
            var trial=license.Valid ? null : licenses.GetTrialStatus();
            // Remaining days are rounded up. For example, an expiry 10.2 days away shows 11 days.
            var status=license.Valid
                ? (license.ExpiresAt.HasValue ? $"Licencia activa · vence {license.ExpiresAt.Value.ToLocalTime():dd/MM/yyyy} · {(int)Math.Ceiling((license.ExpiresAt.Value-DateTimeOffset.UtcNow).TotalDays)} días" : "Licencia activa · permanente")
                : (trial?.Active==true ? $"Prueba gratuita · {trial.DaysRemaining} día(s) restantes" : "Sin licencia activa");
            var licenseJson = JsonSerializer.Serialize(new { text=status, customer=license.Customer, id=license.LicenseId });
            // The script is registered before navigation so the variable exists when the page's
            // scripts first run. JSON serialization turns the strings into a valid script literal.
            await _webView.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync("window.FORNO_LICENSE="+licenseJson+";");
            _webView.CoreWebView2.Settings.AreDevToolsEnabled=true;
            _webView.CoreWebView2.Settings.IsStatusBarEnabled=false;
            // Subscribing before Source is set means no message from the first page load is
            // missed.
            _webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;
            _webView.Source=new Uri("https://app.taldelix.local/index.html");
        }
        catch(Exception ex)
        {
            // Any setup failure, including a missing interface folder, is reported and the main
            // window closes.
            MessageBox.Show("No se pudo iniciar FornoPOS.\n\n"+ex.Message+"\n\nVerifica que Microsoft Edge WebView2 Runtime esté instalado.","FornoPOS",MessageBoxButtons.OK,MessageBoxIcon.Error);
            Close();
        }
    }
    /// <summary>
    /// The event signature requires async void. The catch turns every failure into an error reply.
    /// id is captured before the bridge call, so a reply can still be matched, while a message that
    /// fails to parse gets a null id.
    /// </summary>
    private async void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        string? id=null;
        try
        {
            using var doc=JsonDocument.Parse(e.WebMessageAsJson);
            var root=doc.RootElement;
            id=root.TryGetProperty("id",out var idProperty)?idProperty.GetString():null;
            var action=root.TryGetProperty("action",out var actionProperty)?actionProperty.GetString() ?? string.Empty:string.Empty;
            // Clone detaches the payload from the document, which is disposed when the handler
            // ends. A missing payload becomes an empty object.
            var payload=root.TryGetProperty("payload",out var payloadProperty)?payloadProperty.Clone():JsonDocument.Parse("{}").RootElement.Clone();
            var result=await _bridge.HandleAsync(action,payload);
            PostResponse(id,true,result,null);
        }
        catch(Exception exception)
        {
            PostResponse(id,false,null,exception.Message);
        }
    }
    private void PostResponse(string? id,bool ok,JsonNode? result,string? error)
    {
        // On success, result is set and error is null. On failure, ok is false, result is null and
        // error holds the exception message.
        var response=new JsonObject{["id"]=id,["ok"]=ok,["result"]=result,["error"]=error};
        _webView.CoreWebView2.PostWebMessageAsJson(response.ToJsonString());
    }

    private void ShowNotification(string title,string body)
    {
        // Calls from other threads are re-posted to the UI thread and return at once.
        if(InvokeRequired){BeginInvoke(new Action(()=>ShowNotification(title,body)));return;}
        SystemSounds.Exclamation.Play();
        _notifyIcon.BalloonTipTitle=string.IsNullOrWhiteSpace(title)?"FornoPOS":title;
        _notifyIcon.BalloonTipText=body??string.Empty;
        _notifyIcon.ShowBalloonTip(5000);
    }
}
