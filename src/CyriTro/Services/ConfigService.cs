/*
 * Holds the app's settings in one AppConfig instance loaded from config.json. The two save methods
 * change fields in memory and then write the whole object back as indented JSON. A new
 * ConfigService rereads the file, so later instances see earlier saves.
 */
using System.Text.Json;

namespace CyriTro.Services;

public sealed class AppConfig
{
    public string BusinessName { get; set; } = "";
    public string StoreSlug { get; set; } = "";
    public string ApiKey { get; set; } = "";
    public string ApiBaseUrl { get; set; } = "";
    public string StoreStatus { get; set; } = "";
}

/// <summary>
/// Reads config.json once at construction. An absent file gives empty values, and every save
/// rewrites the whole file.
/// </summary>
public sealed class ConfigService
{
    /// <summary>
    /// The same folder holds the trial and licence files written by LicenseService.
    /// </summary>
    public static string DataFolder=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"CyriTro");
    private readonly string _path=Path.Combine(DataFolder,"config.json");
    public AppConfig Config { get; }

    public ConfigService()
    {
        // A file containing JSON null also yields an empty config. Malformed JSON throws out of
        // the constructor.
        Config=File.Exists(_path) ? JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(_path)) ?? new AppConfig() : new AppConfig();
    }
    public void SaveProvisioning(string apiBaseUrl,string apiKey,string storeSlug,string businessName)
    {
        Config.ApiBaseUrl=apiBaseUrl;Config.ApiKey=apiKey;Config.StoreSlug=storeSlug;Config.BusinessName=businessName;Save();
    }
    // A null key keeps the saved one.
    public void SaveStoreStatus(string status,string? apiKey)
    {
        Config.StoreStatus=status;Config.ApiKey=apiKey??Config.ApiKey;Save();
    }
    private void Save()
    {
        // Needed on the first save, before anything else has created the folder. It does nothing
        // when the folder already exists.
        Directory.CreateDirectory(DataFolder);
        File.WriteAllText(_path,JsonSerializer.Serialize(Config,new JsonSerializerOptions{WriteIndented=true}));
    }
}
