/*
 * Decides whether the app may run, either from a local trial or from an RSA-signed licence file.
 * Both are tied to MachineCode, a hash of the machine and user names. The trial file carries a
 * SHA-256 check over that code and its two dates. A licence must verify against the embedded
 * public key over id, customer, machine and expiry text before its machine and date are even
 * compared.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CyriTro.Services;

/// <summary>
/// The trial lives in trial.json and the installed licence in license.lic, both in the data
/// folder. Either file, once altered, stops counting.
/// </summary>
public sealed class LicenseService
{
    // Public half of the licence signing key. Its private half was discarded when generated.
    private const string PublicModulus="sJjjA2s3RhpHD7DWBrGSxKatGE09sOF3q/XqkT5rlZ0yiYmBsJLr+pzoXfZPLMqWI02TuFFM7MCz6HsQah6mhmqi0HSDBAPZgijFvxBge93fdyiCu3xnNAvGpbMXXoHlINP1HEifo4WBQR8FlO4XaW7/OLOoxh3x7yp2PneA30MxgbwdJFroxvEaLxo0m0rAEv/RjtLy/5HVP7tR1zxuNVapKFJ2kfbl6n+vXSYmefGo72BPVSQW6a+DHwpGg458daycdNAuSxVg/TDC35NMcDa/ywJLwtnRiAjYnRIn1TuzrGyFLIx1TjlJR82Be8ODs/dfn4xIA/i+X/N+Z+B8gQ==";
    private const int TrialDays=15;
    private static string TrialPath=>Path.Combine(ConfigService.DataFolder,"trial.json");
    private static string LicensePath=>Path.Combine(ConfigService.DataFolder,"license.lic");

    public string MachineCode()
    {
        // Takes the first 16 hex characters of the uppercase SHA-256 hex and groups them by four,
        // giving a form such as "1A2B-3C4D-5E6F-7A8B". Renaming the machine or the user changes
        // it.
        var hash=Sha256Hex(Environment.MachineName+"|"+Environment.UserName);
        return string.Join("-",Enumerable.Range(0,4).Select(i=>hash.Substring(i*4,4)));
    }

    /// <summary>
    /// The first call starts the trial. An unreadable file, or one whose check no longer matches,
    /// counts as expired.
    /// </summary>
    public TrialStatus GetTrialStatus()
    {
        var now=DateTimeOffset.UtcNow;
        if(!File.Exists(TrialPath)){
            Directory.CreateDirectory(ConfigService.DataFolder);
            // The check is computed from the same two dates that are stored, so the read below can
            // recompute it.
            File.WriteAllText(TrialPath,JsonSerializer.Serialize(new{started_at=now,expires_at=now.AddDays(TrialDays),check=TrialCheck(now,now.AddDays(TrialDays))}));
        }
        try{
            using var doc=JsonDocument.Parse(File.ReadAllText(TrialPath));
            var started=doc.RootElement.GetProperty("started_at").GetDateTimeOffset();
            var expires=doc.RootElement.GetProperty("expires_at").GetDateTimeOffset();
            // The check is rebuilt from the stored dates and this machine's code. Editing either
            // date, or copying the file to another user or machine, makes it differ and falls to
            // the catch.
            if(doc.RootElement.GetProperty("check").GetString()!=TrialCheck(started,expires))throw new InvalidDataException();
            // Days are rounded up, so the last partial day still counts as one.
            return now<expires ? new TrialStatus(true,started,expires,(int)Math.Ceiling((expires-now).TotalDays)) : new TrialStatus(false,started,expires,0);
        }catch{return new TrialStatus(false,null,null,0);}
    }

    public LicenseResult Validate()=>File.Exists(LicensePath) ? Check(LicensePath) : Invalid("No hay ninguna licencia instalada.");

    /// <summary>
    /// Copies the file in as license.lic only when it is valid for this machine.
    /// </summary>
    public LicenseResult Install(string path)
    {
        var result=Check(path);
        // Overwrites any licence already installed.
        if(result.Valid){Directory.CreateDirectory(ConfigService.DataFolder);File.Copy(path,LicensePath,true);}
        return result;
    }

    private LicenseResult Check(string path)
    {
        string id,customer,machine,expiresText;byte[] signature;DateTimeOffset? expires;
        try{
            using var doc=JsonDocument.Parse(File.ReadAllText(path));
            var root=doc.RootElement;
            id=root.GetProperty("license_id").GetString()??"";
            customer=root.GetProperty("customer").GetString()??"";
            machine=root.GetProperty("machine_code").GetString()??"";
            // A missing or non-string expires_at becomes "", meaning no expiry. The signature
            // covers this raw text, not the parsed date.
            expiresText=root.TryGetProperty("expires_at",out var e)&&e.ValueKind==JsonValueKind.String ? e.GetString()??"" : "";
            expires=expiresText=="" ? null : DateTimeOffset.Parse(expiresText,CultureInfo.InvariantCulture);
            // A missing signature becomes an empty array, which fails verification below rather
            // than here.
            signature=Convert.FromBase64String(root.TryGetProperty("signature",out var s) ? s.GetString()??"" : "");
        }catch{return Invalid("El archivo de licencia no se puede leer.");}
        // The signature is checked first, so a forged or edited file reports a bad signature even
        // when its machine or date is also wrong.
        if(!Signed($"{id}|{customer}|{machine}|{expiresText}",signature))return Invalid("La firma de la licencia no es válida.");
        if(machine!=MachineCode())return Invalid("La licencia pertenece a otro equipo.");
        // With no expiry, expires is null and the lifted comparison is false, so such a licence
        // never expires.
        if(expires<DateTimeOffset.UtcNow)return Invalid($"La licencia venció el {expires.Value.ToLocalTime():dd/MM/yyyy}.");
        return new LicenseResult(true,"Licencia válida.",customer,id,expires);
    }
    private static bool Signed(string text,byte[] signature)
    {
        try{
            using var rsa=new RSACryptoServiceProvider();
            rsa.ImportParameters(new RSAParameters{Modulus=Convert.FromBase64String(PublicModulus),Exponent=[1,0,1]});
            // Any failure, such as a signature of the wrong length for the key, is caught below
            // and reported as unsigned.
            return rsa.VerifyData(Encoding.UTF8.GetBytes(text),signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1);
        }catch{return false;}
    }
    private static LicenseResult Invalid(string message)=>new(false,message,null,null,null);
    /// <summary>
    /// UtcTicks makes the check independent of the offset the dates were serialized with.
    /// </summary>
    private string TrialCheck(DateTimeOffset started,DateTimeOffset expires)=>Sha256Hex($"{MachineCode()}|{started.UtcTicks}|{expires.UtcTicks}");
    private static string Sha256Hex(string text)
    {
        using var sha=SHA256.Create();
        return string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(text)).Select(b=>b.ToString("X2")));
    }
}
