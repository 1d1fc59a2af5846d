/*
 * Checks the trial's length and its tamper check, the refusal of unsigned or unreadable licences,
 * and that settings survive a new ConfigService.
 */
using CyriTro.Services;
using Xunit;

namespace CyriTro.Tests;

public sealed class LicenseTests : DataFolderTest
{
    [Fact]
    public void TrialStartsAtFifteenDaysAndAnAlteredFileCountsAsExpired()
    {
        var licenses=new LicenseService();
        var trial=licenses.GetTrialStatus();
        Assert.True(trial.Active);
        Assert.Equal(15,trial.DaysRemaining);
        // The second call reads the file already written instead of starting a new trial.
        Assert.Equal(trial,licenses.GetTrialStatus());
        // Changing the century of started_at breaks the check, so every field comes back empty.
        File.WriteAllText(DataFile("trial.json"),File.ReadAllText(DataFile("trial.json")).Replace("\"started_at\":\"20","\"started_at\":\"21"));
        Assert.Equal(new TrialStatus(false,null,null,0),licenses.GetTrialStatus());
    }

    [Fact]
    public void OnlyASignedLicenseForThisMachineInstalls()
    {
        var licenses=new LicenseService();
        Assert.Equal("No hay ninguna licencia instalada.",licenses.Validate().Message);
        var file=Path.Combine(Folder,"made-up.lic");
        Directory.CreateDirectory(Folder);
        // With no signature field the signature is empty, so verification fails.
        File.WriteAllText(file,$"{{\"license_id\":\"L-1\",\"customer\":\"Don José\",\"machine_code\":\"{licenses.MachineCode()}\",\"expires_at\":null}}");
        Assert.Equal("La firma de la licencia no es válida.",licenses.Install(file).Message);
        // A zero-filled signature also fails verification.
        File.WriteAllText(file,File.ReadAllText(file).Replace("null}","null,\"signature\":\""+Convert.ToBase64String(new byte[256])+"\"}"));
        Assert.False(licenses.Install(file).Valid);
        File.WriteAllText(file,"not a licence");
        Assert.Equal("El archivo de licencia no se puede leer.",licenses.Install(file).Message);
        // None of the refused installs copied the file into the data folder.
        Assert.False(File.Exists(DataFile("license.lic")));
        Assert.False(licenses.Validate().Valid);
        Assert.Matches("^[0-9A-F]{4}(-[0-9A-F]{4}){3}$",licenses.MachineCode());
    }

    [Fact]
    public void SettingsAreReadBackAndANullKeyKeepsTheSavedOne()
    {
        // Each step uses a fresh ConfigService, so every value is read back from the file.
        new ConfigService().SaveProvisioning("http://127.0.0.1:5080/","key-1","donjose","Pizzería Don José");
        new ConfigService().SaveStoreStatus("active",null);
        var config=new ConfigService().Config;
        Assert.Equal(("http://127.0.0.1:5080/","key-1","donjose","Pizzería Don José","active"),(config.ApiBaseUrl,config.ApiKey,config.StoreSlug,config.BusinessName,config.StoreStatus));
        new ConfigService().SaveStoreStatus("suspended","key-2");
        Assert.Equal("key-2",new ConfigService().Config.ApiKey);
    }
}
