using System.Text.Json;
using System.Text.Json.Serialization;

namespace FileExplorerDesktop;

/// <summary>
/// Los pases guardados: qué contraseña manda en cada equipo al que nos conectamos, cuántos accesos
/// podemos abrirle a la vez y qué cara le hemos visto la última vez. Un reinicio rearma la
/// libreta pero las contraseñas no se escriben en claro: vienen del DPAPI y las lee solo quien
/// las guardó, en esta misma máquina y con esta misma cuenta.<br/>
/// Compartido por la app de escritorio y por la del teléfono: las dos guardan en la misma ruta y
/// armar dos versiones del mismo candado era cómo un archivo se rompía para una de las dos.
/// </summary>
public static class RemoteTokens
{
    /// <summary>
    /// Un solo estado por proceso y un solo hilo entrando: el visor conecta en paralelo.
    /// </summary>
    private static readonly object Gate = new();

    /// <summary>
    /// Lo que se guarda: los tres pases, con la contraseña de cada uno protegida por el DPAPI, que en
    /// Windows ata el secreto a la cuenta de este usuario en esta misma máquina: copiar la carpeta
    /// de personalización a la computadora de al lado no sirve para nada.
    /// </summary>
    public sealed class Entry
    {
        /// <summary>
        /// Only the protected form is written to disk under "token"; the plain password is never
        /// stored, and Token is recomputed from this on every read.
        /// </summary>
        [JsonPropertyName("token")]
        public string TokenGuardado { get; set; } = "";

        /// <summary>La contraseña en claro, solo para mandársela al servidor.</summary>
        [JsonIgnore]
        public string Token => Dpapi.Abrir(TokenGuardado) ?? "";
        /// <summary>
        /// Any value other than "rw" counts as read-only, so an unknown or empty level never grants
        /// write access.
        /// </summary>
        public string Level { get; set; } = "r";
        public string ClientId { get; set; } = "";

        /// <summary>
        /// La cara del servidor la última vez que le vimos una.
        /// </summary>
        public string Fingerprint { get; set; } = "";
        /// <summary>
        /// The comparison is exact and case-sensitive: "RW" is read-only.
        /// </summary>
        public bool CanWrite => Level == "rw";
    }

    /// <summary>
    /// Store also carries a ClientId, but SaveLocked writes only Tokens, so that field is always
    /// left at "" on disk.
    /// </summary>
    private sealed class Store
    {
        public string ClientId { get; set; } = "";

        /// <summary>La clave es el servidor al que nos conectamos, por si el mismo servidor ofrece más de una puerta.</summary>
        public Dictionary<string, Entry> Tokens { get; set; } = [];
    }

    /// <summary>
    /// Case-insensitive names let a file written with other casing still load; indented output
    /// keeps the shared file readable.
    /// </summary>
    private static readonly JsonSerializerOptions Opts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    /// <summary>
    /// Keys are "host:port" compared ignoring case, so "PC:80" and "pc:80" share one entry, but a
    /// dictionary read back from JSON uses the default comparer and loses that.
    /// </summary>
    private static Dictionary<string, Entry>? _cache;

    /// <summary>Las que ya avisamos por qué consola, para no llenarla en cada conexión.</summary>
    private static readonly HashSet<string> Avisados = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Both apps resolve this same path, so a format change here breaks whichever app is not
    /// updated.
    /// </summary>
    private static string StorePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".galroro-client.json");

    private static string KeyFor(string host, int port) => $"{host}:{port}";

    /// <summary>
    /// The file is read again on every call, so a change made by the other app is picked up before
    /// each read or write.
    /// </summary>
    private static void EnsureLoaded()
    {
        // A JSON "null" document throws so it falls into the catch that keeps the cache as it was,
        // instead of wiping it.
        try { _cache = (JsonSerializer.Deserialize<Store>(File.ReadAllText(StorePath), Opts) ?? throw new JsonException("sin vínculos")).Tokens; }
        catch (Exception e) when (e is FileNotFoundException or DirectoryNotFoundException) { _cache = new(StringComparer.OrdinalIgnoreCase); }
        catch (Exception) { /* un archivo ilegible no borra lo que ya teníamos en memoria */ }
        // Covers the first load when the file is unreadable: with nothing in memory yet the cache
        // starts empty rather than null.
        _cache ??= new(StringComparer.OrdinalIgnoreCase);
    }

    private static void SaveLocked()
    {
        // The whole file is rewritten from the cache, so an entry the other app added since the
        // last load is kept only because EnsureLoaded ran first under the lock.
        try { File.WriteAllText(StorePath, JsonSerializer.Serialize(new Store { Tokens = _cache! }, Opts)); }
        catch (Exception) { /* sin disco no hay dónde guardarlos; la próxima vez habrá que darle la contraseña de nuevo */ }
    }

    /// <summary>El pase guardado de este equipo al servidor indicado, o null si no hay pase.</summary>
    public static Entry? For(string host, int port)
    {
        lock (Gate)
        {
            EnsureLoaded();
            if (!_cache!.TryGetValue(KeyFor(host, port), out var entry)) return null;
            // sin contraseña guardada no hay pase; si la hay pero no se puede abrir, la guardó otra máquina u otro usuario
            if (string.IsNullOrEmpty(entry.TokenGuardado)) return null;
            // Token calls the DPAPI unprotect again here; an empty result means this user on this
            // machine cannot open it.
            if (entry.Token.Length > 0) return entry;
            // HashSet.Add returns false on repeats, so each unreadable link is reported once per
            // process.
            if (Avisados.Add(KeyFor(host, port)))
                Console.Error.WriteLine($"Galroro: el vínculo con {host}:{port} está guardado por otra máquina o por otro usuario; hay que vincular de nuevo");
            return null;
        }
    }

    /// <summary>La cara con la que ya entramos a este servidor, o <c>null</c> si nunca le vimos una.</summary>
    public static string? FingerprintFor(string host, int port)
    {
        lock (Gate)
        {
            EnsureLoaded();
            return _cache!.TryGetValue(KeyFor(host, port), out var entry) && entry.Fingerprint.Length > 0
                ? entry.Fingerprint
                : null;
        }
    }

    /// <summary>Recuerda la cara con la que entramos a este servidor, con o sin pase que guardar.</summary>
    public static void SaveFingerprint(string host, int port, string fingerprint)
    {
        lock (Gate)
        {
            EnsureLoaded();
            var key = KeyFor(host, port);
            // A fingerprint can be stored for a server with no password yet; For still returns
            // null for that entry.
            if (!_cache!.TryGetValue(key, out var entry)) _cache[key] = entry = new();
            entry.Fingerprint = fingerprint;
            SaveLocked();
        }
    }

    /// <summary>Guarda o actualiza el pase al servidor indicado. <paramref name="level"/> = <c>r</c> | <c>rw</c>.</summary>
    public static void Save(string host, int port, string token, string level)
    {
        lock (Gate)
        {
            EnsureLoaded();
            var key = KeyFor(host, port);
            // Conserva el cupo y la cara si ya existían: renovar la contraseña no es volver a vincular el equipo, y no debe costarnos los accesos de antes.
            _cache!.TryGetValue(key, out var antes);
            // A new Entry replaces the old one, so ClientId and Fingerprint must be copied
            // explicitly or they would be lost.
            _cache[key] = new Entry
            {
                TokenGuardado = Dpapi.Proteger(token),
                Level = level,
                ClientId = antes?.ClientId ?? "",
                Fingerprint = antes?.Fingerprint ?? ""
            };
            SaveLocked();
        }
    }

    /// <summary>Borra el pase guardado de ese servidor.</summary>
    public static void Forget(string host, int port)
    {
        lock (Gate)
        {
            EnsureLoaded();
            // Only writes when something was actually removed.
            if (_cache!.Remove(KeyFor(host, port))) SaveLocked();
        }
    }

    /// <summary>
    /// El cupo de este equipo ante UN servidor, que es el único al que identifica: se crea la primera
    /// vez que hace falta y desde entonces se reutiliza.
    /// </summary>
    public static string ClientIdFor(string host, int port)
    {
        lock (Gate)
        {
            EnsureLoaded();
            var key = KeyFor(host, port);
            // si ya tenemos uno, lo seguimos usando: cambiarlo bajo los pies partiría en dos a este equipo ante el servidor y se encontraría con el cupo ya copado
            if (_cache!.TryGetValue(key, out var entry) && entry.ClientId.Length > 0) return entry.ClientId;
            // Created on first need and saved at once, so a crash after returning cannot hand out
            // an identifier that was never stored.
            var ident = GalroroAuth.NewSecret();
            if (entry is null) _cache[key] = new Entry { ClientId = ident };
            else entry.ClientId = ident;
            SaveLocked();
            return ident;
        }
    }
}
