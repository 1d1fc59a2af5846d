/*
 * This dialog is shown once the trial has ended. It displays the machine code, offers to copy it
 * or open a messaging link, and lets the user pick a license file that the license service
 * installs. A valid install shows the customer and expiry, sets LicenseActivated, and closes with
 * OK after a short delay. An invalid file shows the service's message and leaves the dialog open
 * for another try. ProvisionAsync posts a provisioning token and business details to a remote
 * endpoint and saves the store identifiers that come back.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows.Forms;
using CyriTro.Services;

namespace CyriTro;

public sealed class LicenseForm : Form
{
    private readonly LicenseService _licenses;
    /// <summary>
    /// This is a configuration instance of its own, separate from any that the caller holds;
    /// ProvisionAsync writes to it.
    /// </summary>
    private readonly ConfigService _config=new ConfigService();
    private readonly Label _status=new Label { AutoSize=false, Height=55, Dock=DockStyle.Top, TextAlign=ContentAlignment.MiddleCenter };
    /// <summary>
    /// True only after Install reports a valid license. The caller requires it together with an OK
    /// result.
    /// </summary>
    public bool LicenseActivated { get; private set; }

    public LicenseForm(LicenseService licenses)
    {
        _licenses=licenses;
        Text="Activar FornoPOS";
        Width=590; Height=555; MaximizeBox=false; MinimizeBox=false; StartPosition=FormStartPosition.CenterScreen; FormBorderStyle=FormBorderStyle.FixedDialog;
        BackColor=Color.White;
        var iconPath=Path.Combine(AppContext.BaseDirectory,"fornopos.ico");
        if(File.Exists(iconPath))Icon=new Icon(iconPath);
        var title=new Label { Text="FORNOPOS", Font=new Font("Segoe UI",26,FontStyle.Bold), AutoSize=false, Height=65, Dock=DockStyle.Top, TextAlign=ContentAlignment.MiddleCenter };
        var text=new Label { Text="La prueba gratuita de 15 días terminó.\r\nPara continuar, adquiere tu licencia con Servicios Norte.\r\nTeléfono / WhatsApp: +52 555 010 0199\r\nCódigo de equipo:", AutoSize=false, Height=82, Dock=DockStyle.Top, TextAlign=ContentAlignment.MiddleCenter };
        var machine=new TextBox { Text=_licenses.MachineCode(), ReadOnly=true, Dock=DockStyle.Top, Height=35, TextAlign=HorizontalAlignment.Center, Font=new Font("Consolas",10,FontStyle.Bold) };
        var businessBox=new TextBox { PlaceholderText="Nombre de tu negocio", Dock=DockStyle.Top, Height=36, TextAlign=HorizontalAlignment.Center };
        var phoneBox=new TextBox { PlaceholderText="Teléfono del negocio", Dock=DockStyle.Top, Height=36, TextAlign=HorizontalAlignment.Center };
        var addressBox=new TextBox { PlaceholderText="Dirección del negocio", Dock=DockStyle.Top, Height=36, TextAlign=HorizontalAlignment.Center };

        var whatsapp=new Button { Text="WhatsApp Servicios Norte", Width=180, Height=36, BackColor=Color.FromArgb(20,130,80), ForeColor=Color.White, FlatStyle=FlatStyle.Flat };
        var copy=new Button { Text="Copiar código", Width=120, Height=36 };
        var choose=new Button { Text="Seleccionar licencia .lic", Width=190, Height=36, BackColor=Color.FromArgb(228,53,45), ForeColor=Color.White, FlatStyle=FlatStyle.Flat };
        // The code is read from the license service again rather than from the read-only text box.
        copy.Click+=(_,_)=>Clipboard.SetText(_licenses.MachineCode());
        choose.Click+=(_,_)=>ActivateLicense();
        // If the shell cannot open the link, the contact number is copied to the clipboard
        // instead, so the user still has it.
        whatsapp.Click+=(_,_)=>{ try{System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("https://wa.me/525550100199?text=Hola%20Servicios%20Norte,%20quiero%20adquirir%20una%20licencia%20de%20FornoPOS."){UseShellExecute=true});}catch{Clipboard.SetText("+52 555 010 0199");} };

        var buttons=new FlowLayoutPanel { Height=100, Dock=DockStyle.Top, FlowDirection=FlowDirection.LeftToRight, Padding=new Padding(15,10,0,0) };
        buttons.Controls.Add(whatsapp);buttons.Controls.Add(copy);buttons.Controls.Add(choose);
        var wrap=new Panel{Dock=DockStyle.Fill,Padding=new Padding(45,25,45,20)};
        // Top-docked controls stack in reverse order of addition. The title, added last, appears
        // at the top, and the status label, added first, sits lowest.
        wrap.Controls.Add(_status);
        wrap.Controls.Add(buttons);wrap.Controls.Add(machine);wrap.Controls.Add(text);wrap.Controls.Add(title);
        Controls.Add(wrap);
        _status.Text="La licencia se valida digitalmente y queda vinculada a este equipo.";
    }
    /// <summary>
    /// Returns false instead of throwing. Any failure is written in red to the status label,
    /// including an ok of false or a missing slug or api_key property. On success the returned slug
    /// and api key are saved with a fixed service base address and the business name.
    /// </summary>
    private async Task<bool> ProvisionAsync(string licenseId, string token, string business, string phone, string address)
    {
        try{
            using var http=new HttpClient { Timeout=TimeSpan.FromSeconds(25) };
            var body=JsonSerializer.Serialize(new { license_id=licenseId, provision_token=token, business_name=business, phone=phone, address=address });
            using var response=await http.PostAsync("https://licencias.example/provision.php", new StringContent(body,Encoding.UTF8,"application/json"));
            using var doc=JsonDocument.Parse(await response.Content.ReadAsStringAsync());
            // The thrown message is fixed, so no error detail from the server reaches the label.
            if(!response.IsSuccessStatusCode || !doc.RootElement.GetProperty("ok").GetBoolean()) throw new Exception("No se pudo configurar el espacio de prueba.");
            var slug=doc.RootElement.GetProperty("slug").GetString()??"";
            var apiKey=doc.RootElement.GetProperty("api_key").GetString()??"";
            _config.SaveProvisioning("https://fornopos.example",apiKey,slug,business);
            return true;
        }catch(Exception exception){
            // The wording assumes the license is already active, so this failure concerns only
            // setting up the page.
            _status.Text="La licencia se activó, pero faltó preparar la página: "+exception.Message;
            _status.ForeColor=Color.DarkRed;return false;
        }
    }

    private void ActivateLicense()
    {
        using var dialog = new OpenFileDialog
        {
            Filter = "Licencia FornoPOS (*.lic)|*.lic|Todos los archivos (*.*)|*.*",
            Title = "Selecciona tu licencia FornoPOS"
        };
        // Cancelling the picker leaves the status text and LicenseActivated unchanged.
        if (dialog.ShowDialog(this) != DialogResult.OK) return;
        var result = _licenses.Install(dialog.FileName);
        // The expiry is converted to local time as day/month/year. A license with no expiry shows
        // a permanent-validity line instead.
        _status.Text = result.Valid
            ? $"✓ Licencia activa para {result.Customer}\r\n{(result.ExpiresAt.HasValue ? "Vence: " + result.ExpiresAt.Value.ToLocalTime().ToString("dd/MM/yyyy") : "Vigencia permanente")}"
            : "✕ " + result.Message;
        _status.ForeColor = result.Valid ? Color.DarkGreen : Color.DarkRed;
        if (!result.Valid) return;
        LicenseActivated = true;

        // The 900 ms delay keeps the success message visible before the dialog closes. The timer
        // stops on its first tick, so the close runs once.
        var timer=new System.Windows.Forms.Timer{Interval=900};timer.Tick+=(_,_)=>{timer.Stop();DialogResult=DialogResult.OK;Close();};timer.Start();
    }
}
