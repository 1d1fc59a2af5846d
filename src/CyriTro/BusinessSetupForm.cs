/*
 * Collects the business name, phone, address and page name, and posts them with the machine code
 * to a remote trial-registration endpoint. It then stores the store identifiers that come back,
 * using the shared configuration service. The constructor only builds the layout; clicking the
 * save button runs the asynchronous registration. On success the form sets Completed and closes
 * with an OK result, and the caller checks both. On failure it shows the server's error text or
 * the exception message and re-enables the button so the user can retry.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using CyriTro.Services;

namespace CyriTro;

public sealed class BusinessSetupForm : Form
{
    private readonly LicenseService _licenses;
    private readonly ConfigService _config;
    public bool Completed { get; private set; }
    private readonly TextBox _name=new TextBox{PlaceholderText="Nombre de la pizzería",Width=390};
    private readonly TextBox _phone=new TextBox{PlaceholderText="Teléfono / WhatsApp",Width=390};
    private readonly TextBox _address=new TextBox{PlaceholderText="Dirección",Width=390};
    private readonly TextBox _subdomain=new TextBox{PlaceholderText="Nombre para tu página (ej. donjose)",Width=390};
    private readonly Label _message=new Label{AutoSize=false,Width=390,Height=48,TextAlign=ContentAlignment.MiddleCenter};
    public BusinessSetupForm(LicenseService licenses,ConfigService config)
    {
        _licenses=licenses;_config=config;Text="Configura tu negocio · FornoPOS";Width=500;Height=430;StartPosition=FormStartPosition.CenterScreen;BackColor=Color.White;
        var title=new Label{Text="Configura tu pizzería",Font=new Font("Segoe UI",20,FontStyle.Bold),AutoSize=true};
        var subtitle=new Label{Text="Tu prueba de 15 días inicia automáticamente.\r\nRegistraremos tu local y crearemos de inmediato su página de pedidos.",AutoSize=true};
        var save=new Button{Text="Comenzar prueba",Width=180,Height=40,BackColor=Color.FromArgb(228,53,45),ForeColor=Color.White,FlatStyle=FlatStyle.Flat};
        // Register is awaited inside the lambda, so its failures stay in its own catch. The button
        // is passed in so Register can disable it while the request runs.
        save.Click+=async(_,_)=>await Register(save);
        var layout=new FlowLayoutPanel{Dock=DockStyle.Fill,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(45,25,45,25),AutoScroll=true};
        layout.Controls.Add(title);layout.Controls.Add(subtitle);layout.Controls.Add(_name);layout.Controls.Add(_phone);layout.Controls.Add(_address);layout.Controls.Add(_subdomain);layout.Controls.Add(save);layout.Controls.Add(_message);
        Controls.Add(layout);
    }
    private async Task Register(Button save)
    {
        // Only the name is required. Phone, address and page name may be blank and are sent
        // trimmed.
        if(string.IsNullOrWhiteSpace(_name.Text)){_message.Text="Escribe el nombre de tu negocio.";return;}
        // Disabling the button stops a second click from starting a parallel registration.
        save.Enabled=false;_message.Text="Registrando tu local…";
        try{
            using var http=new HttpClient{Timeout=TimeSpan.FromSeconds(20)};
            var body=JsonSerializer.Serialize(new{machine_code=_licenses.MachineCode(),business_name=_name.Text.Trim(),phone=_phone.Text.Trim(),address=_address.Text.Trim(),subdomain=_subdomain.Text.Trim()});
            using var res=await http.PostAsync("https://licencias.example/register-trial.php",new StringContent(body,Encoding.UTF8,"application/json"));
            using var doc=JsonDocument.Parse(await res.Content.ReadAsStringAsync());
            // A non-success status and an ok of false both throw into the catch, which shows the
            // server's error string if there is one. A missing ok property or a non-JSON body also
            // ends up there.
            if(!res.IsSuccessStatusCode||!doc.RootElement.GetProperty("ok").GetBoolean())throw new Exception(doc.RootElement.TryGetProperty("error",out var err)?err.GetString():"No se pudo registrar.");
            var slug=doc.RootElement.GetProperty("subdomain").GetString()??"";
            // A missing status defaults to pending, and a missing or non-string api_key becomes an
            // empty string. The save calls therefore never receive null here.
            var status=doc.RootElement.TryGetProperty("status",out var st)?st.GetString()??"pending":"pending";
            var key=doc.RootElement.TryGetProperty("api_key",out var k)&&k.ValueKind==JsonValueKind.String?k.GetString()??"":"";
            // The page name saved is the one the server returned, which may differ from what the
            // user typed.
            _config.SaveProvisioning("https://fornopos.example",key,slug,_name.Text.Trim());
            _config.SaveStoreStatus(status,key);
            _licenses.GetTrialStatus();Completed=true;DialogResult=DialogResult.OK;Close();
        }catch(Exception ex){_message.Text=ex.Message;save.Enabled=true;}
    }
}
