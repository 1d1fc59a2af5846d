/*
 * Runs startup in order. First comes business setup if the name, page slug or API key is missing.
 * Then comes a best-effort store-status refresh, then a license or trial check, and finally the
 * main window. Leaving setup or the license dialog without completing it ends the program before
 * the main window opens.
 */
using System;
using System.Windows.Forms;
using CyriTro.Services;

namespace CyriTro;

internal static class Program
{
    [STAThread]
    private static void Main()
    {
        ApplicationConfiguration.Initialize();
        var licenses=new LicenseService();
        var config=new ConfigService();
        if(string.IsNullOrWhiteSpace(config.Config.BusinessName)||string.IsNullOrWhiteSpace(config.Config.StoreSlug)||string.IsNullOrWhiteSpace(config.Config.ApiKey)){
            using var setup=new BusinessSetupForm(licenses,config);
            if(setup.ShowDialog()!=DialogResult.OK || !setup.Completed) return;
        }
        try{
            // The short timeout bounds how long startup blocks on this call. Any network, HTTP or
            // JSON failure is ignored, and nothing is saved in that case.
            using var http=new System.Net.Http.HttpClient{Timeout=TimeSpan.FromSeconds(5)};
            var body=System.Text.Json.JsonSerializer.Serialize(new{machine_code=licenses.MachineCode()});
            using var res=http.PostAsync("https://licencias.example/store-status.php",new System.Net.Http.StringContent(body,System.Text.Encoding.UTF8,"application/json")).GetAwaiter().GetResult();
            if(res.IsSuccessStatusCode){
                using var doc=System.Text.Json.JsonDocument.Parse(res.Content.ReadAsStringAsync().GetAwaiter().GetResult());
                var status=doc.RootElement.GetProperty("status").GetString()??"pending";
                // A missing or non-string api_key is passed on as null.
                string? apiKey=doc.RootElement.TryGetProperty("api_key",out var remoteApiKey) && remoteApiKey.ValueKind==System.Text.Json.JsonValueKind.String ? remoteApiKey.GetString() : null;
                config.SaveStoreStatus(status,apiKey);
            }
        }catch{}
        if(!licenses.Validate().Valid){
            var trial=licenses.GetTrialStatus();
            // An ended trial requires installing a license. An active trial with three or fewer
            // days left only shows a warning: 3 days remaining warns, 4 does not.
            if(!trial.Active){
                using var formLicense=new LicenseForm(licenses);
                if(formLicense.ShowDialog()!=DialogResult.OK || !formLicense.LicenseActivated) return;
            }else if(trial.DaysRemaining<=3){MessageBox.Show($"Tu prueba gratuita de FornoPOS termina en {trial.DaysRemaining} día(s).\r\n\r\nPara continuar usando el sistema adquiere tu licencia con Servicios Norte.\r\nTeléfono / WhatsApp: +52 555 010 0199","FornoPOS · Prueba por finalizar",MessageBoxButtons.OK,MessageBoxIcon.Warning);}
        }
        Application.Run(new MainForm());
    }
}
