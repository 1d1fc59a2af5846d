/*
 * Runs the real startup path and the setup and main windows inside the test process. Console input
 * and output stand in for the page. Application.Idle closes whatever windows opened, and their
 * type names show which window startup chose.
 */
using System.Reflection;
using System.Text.Json;
using System.Windows.Forms;
using CyriTro.Services;
using Xunit;

namespace CyriTro.Tests;

public sealed class StartTests : DataFolderTest
{
    // A page that never sends a message, so the main window stays open until closed here.
    private sealed class SilentPage : TextReader { public override string? ReadLine(){Thread.Sleep(Timeout.Infinite);return null;} }

    // Runs Program.Main and closes each window it opens, returning their names in order.
    private static List<string> RunProgram()
    {
        var opened=new List<string>();
        // The main window reads page messages from console input. This reader blocks forever, so
        // no message closes it.
        Console.SetIn(new SilentPage());
        // Runs on the first idle, closing every open form and recording its type name.
        EventHandler close=(_,_)=>{foreach(var form in Application.OpenForms.Cast<Form>().ToList()){opened.Add(form.GetType().Name);form.Close();}};
        Application.Idle+=close;
        // Main is non-public and static, so it is reached through reflection.
        try{typeof(MainForm).Assembly.GetType("CyriTro.Program")!.GetMethod("Main",BindingFlags.NonPublic|BindingFlags.Static)!.Invoke(null,null);}
        finally{Application.Idle-=close;}
        return opened;
    }

    [Fact]
    public void MissingSettingsOpenSetupAndCancellingExits()
    {
        Assert.Equal(["BusinessSetupForm"],RunProgram());
        // Cancelling setup never starts the trial, so no trial file exists.
        Assert.False(File.Exists(DataFile("trial.json")));
    }

    [Fact]
    public void AlteredTrialOpensLicenseWindowAndAFreshTrialOpensMainWindow()
    {
        new ConfigService().SaveProvisioning("http://127.0.0.1:9/","key","donjose","Pizzería Don José");
        new ConfigService().SaveStoreStatus("active",null);
        Assert.Equal(["MainForm"],RunProgram());
        // Changing the century of expires_at breaks the trial check, so startup opens the licence
        // window instead.
        File.WriteAllText(DataFile("trial.json"),File.ReadAllText(DataFile("trial.json")).Replace("\"expires_at\":\"20","\"expires_at\":\"21"));
        Assert.Equal(["LicenseForm"],RunProgram());
        // The licence server cannot be reached, so the saved status stays.
        Assert.Equal("active",new ConfigService().Config.StoreStatus);
    }

    [Fact]
    public void SetupNeedsANameAndARefusedRegistrationEnablesTheButtonAgain()
    {
        using var setup=new BusinessSetupForm(new LicenseService(),new ConfigService());
        setup.Show();
        var controls=setup.Controls[0].Controls;
        var save=controls.OfType<Button>().Single();
        var message=(Label)controls[controls.Count-1];
        save.PerformClick();
        Assert.Equal("Escribe el nombre de tu negocio.",message.Text);
        controls.OfType<TextBox>().First().Text="Pizzería Don José";
        save.PerformClick();
        Assert.False(save.Enabled);
        // Polls for up to 300 × 100 ms, about 30 seconds, pumping messages until the refused
        // registration re-enables the button.
        for(var waited=0;!save.Enabled&&waited<300;waited++){Application.DoEvents();Thread.Sleep(100);}
        Assert.True(save.Enabled);
        Assert.False(setup.Completed);
        Assert.NotEqual("Registrando tu local…",message.Text);
        // A refused registration saves no settings.
        Assert.False(File.Exists(DataFile("config.json")));
    }

    [Fact]
    public void MainWindowAnswersEachPageMessageUnderItsId()
    {
        var output=new StringWriter();
        Console.SetOut(output);
        // Two messages: a known action, and one the bridge rejects.
        Console.SetIn(new StringReader("{\"id\":\"7\",\"action\":\"today\"}\n{\"id\":\"8\",\"action\":\"nope\"}\n"));
        try{Application.Run(new MainForm());}
        finally{Console.SetOut(new StreamWriter(Console.OpenStandardOutput()){AutoFlush=true});}
        var lines=output.ToString().Split(['\n'],StringSplitOptions.RemoveEmptyEntries);
        Assert.StartsWith("window.FORNO_LICENSE={\"text\":\"Prueba gratuita \\u00B7 15 d",lines[0]);
        // Replies are matched by id, so their order is not asserted.
        var replies=lines.Skip(1).Select(l=>JsonDocument.Parse(l).RootElement).ToDictionary(r=>r.GetProperty("id").GetString()!);
        Assert.True(replies["7"].GetProperty("ok").GetBoolean());
        // A fresh data folder has no sales, so both values are zero.
        Assert.Equal("{\"total\":0,\"qty\":0}",replies["7"].GetProperty("result").GetRawText());
        Assert.False(replies["8"].GetProperty("ok").GetBoolean());
        Assert.Equal("Acción desconocida: nope",replies["8"].GetProperty("error").GetString());
    }
}
