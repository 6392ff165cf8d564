using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileExplorerDesktop;

/// <summary>
/// La configuración del programa, en un JSON de la carpeta personal junto a los vínculos
/// (.galroro-client.json) y los permisos (.galroro-grants.json).
/// </summary>
public sealed class AppConfig
{
    /// <summary>El nombre que el usuario le puso a este equipo; vacío, el del sistema.</summary>
    public string DeviceName { get; set; } = "";

    /// <summary>La libreta elegida en <see cref="SenalDialog"/>; vacía, la de fábrica.</summary>
    public string SenalBase { get; set; } = "";

    /// <summary>La carpeta del buzón; vacía, la carpeta "Galroro" junto al programa.</summary>
    public string Buzon { get; set; } = "";

    public List<CarpetaCompartida> Compartidas { get; set; } = [];

    /// <summary>Si este equipo se queda visible cada vez que se abre el programa.</summary>
    public bool AutoShare { get; set; } = true;

    public string Port { get; set; } = "8080";

    [JsonIgnore]
    public string BuzonResuelto => string.IsNullOrWhiteSpace(Buzon) ? CarpetaPropia : Buzon;

    /// <summary>La carpeta que trae la instalación: "Galroro" junto al .exe.</summary>
    private static string CarpetaPropia => Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Galroro");

    public static bool EsLaCarpetaPropia(string ruta) => FileExplorerDesktop.Compartidas.MismaRuta(ruta, CarpetaPropia);

    private static readonly object Gate = new();

    private static string StorePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".galroro-config.json");

    private static readonly JsonSerializerOptions Opts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    /// <summary>Lo guardado; sin archivo, o con uno ilegible, los valores de fábrica.</summary>
    public static AppConfig Load()
    {
        lock (Gate)
        {
            try { return JsonSerializer.Deserialize<AppConfig>(File.ReadAllText(StorePath), Opts) ?? new(); }
            catch { return new(); }
        }
    }

    /// <summary>Lee, cambia y guarda de una vez, para no pisar lo que otro guardó en el medio.</summary>
    public static void Update(Action<AppConfig> cambio)
    {
        lock (Gate)
        {
            var cfg = Load();
            cambio(cfg);
            // Sin disco donde guardar, el cambio vale hasta que se cierre el programa.
            try { File.WriteAllText(StorePath, JsonSerializer.Serialize(cfg, Opts)); }
            catch { }
        }
    }
}
