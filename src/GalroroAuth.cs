using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace FileExplorerDesktop;

/// <summary>
/// Autorización por dispositivo del puente (protocolo 2 de Galroro).
///
/// Un dispositivo exige autorización UNA sola vez: manda su solicitud, tú la
/// aceptas en el escritorio y recibe un secreto propio, que presenta con cada
/// petición a /galroro/*. De esa misma vez viene su rol: leer o leer y
/// escribir. Como cada dispositivo tiene su propio secreto, revocar uno no
/// afecta a los demás.
/// </summary>
public static class GalroroAuth
{
    /// <summary>Versión del protocolo. /galroro/info la anuncia.</summary>
    public const int Protocol = 2;

    public const string AppId = "galroro";
    public const string TokenHeader = "X-Galroro-Token";
    public const string PairPath = "/galroro/pair";
    public const string InfoPath = "/galroro/info";
    public const string HashHeader = "X-Galroro-Sha256";
    public const string VistaParam = "vista";
    /// <summary>Clave de configuración de la galería de vistas guardadas.</summary>
    public const string VistasClave = "vistas";
    public const int VistaMaxima = 512;
    public const string RaizListaClave = "raizLista";
    public const string LevelRead = "r";
    public const string LevelWrite = "rw";

    public static string DeviceName
    {
        get { var c = CustomDeviceName; return c.Length > 0 ? c : SystemDeviceName; }
    }
    public static string SystemDeviceName
    {
        get { try { return Dns.GetHostName(); } catch { return "PC"; } }
    }
    public static string CustomDeviceName => AppConfig.Load().DeviceName.Trim();
    public static void SetCustomDeviceName(string name) =>
        AppConfig.Update(cfg => cfg.DeviceName = name.Trim());

    public sealed class Grant
    {
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
        public string Token { get; set; } = "";
        public string Level { get; set; } = LevelRead;
        public bool CanWrite => Level == LevelWrite;
    }

    private const int MaxPending = 16;
    public sealed record Request(string Id, string Name, string Address);

    private static readonly object Gate = new();
    private static readonly Dictionary<string, Grant> Grants = new(StringComparer.Ordinal);
    private static readonly Dictionary<string, Request> Pending = new(StringComparer.Ordinal);
    private static readonly HashSet<string> Denied = new(StringComparer.Ordinal);

    private static string StorePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".galroro-grants.json");

    private static readonly JsonSerializerOptions StoreOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    /// <summary>Carga los permisos del disco tal cual.</summary>
    public static void Load()
    {
        lock (Gate)
        {
            try
            {
                // A file that parses to JSON null is handled like damaged bytes, so the grants
                // loaded before are kept. Only a missing file or folder clears them.
                var g = JsonSerializer.Deserialize<Dictionary<string, Grant>>(
                    File.ReadAllText(StorePath), StoreOpts)
                    ?? throw new JsonException("permisos vacíos");
                Grants.Clear();
                foreach (var (id, grant) in g)
                {
                    // The dictionary key wins over any "id" field stored inside the entry.
                    grant.Id = id;   // clave y campo, que no discrepen nunca
                    Grants[id] = grant;
                }
            }
            catch (FileNotFoundException) { Grants.Clear(); }
            catch (DirectoryNotFoundException) { Grants.Clear(); }
            catch { /* bytes rotos: conservar lo cargado antes */ }
        }
    }

    /// <summary>Relee los permisos del disco antes de cada decisión, para no
    /// decidir nunca con un valor viejo.</summary>
    private static void Refrescar() => Load();

    private static void SaveLocked()
    {
        // Si no se pudo escribir, lo de memoria vuelve a ser lo del disco y el que llamó se entera.
        try { File.WriteAllText(StorePath, JsonSerializer.Serialize(Grants, StoreOpts)); }
        catch { Refrescar(); throw; }
    }

    public static Grant? GrantForToken(string token)
    {
        if (string.IsNullOrWhiteSpace(token)) return null;
        // Every lookup rereads the grants file under the lock, and each stored secret is compared
        // in fixed time. An empty or whitespace token never matches.
        lock (Gate) { Refrescar(); return Grants.Values.FirstOrDefault(g => SameSecret(g.Token, token)); }
    }

    /// <summary>64 hex de RNG; se comparan en tiempo constante.</summary>
    public static string NewSecret() => Convert.ToHexString(RandomNumberGenerator.GetBytes(32)).ToLowerInvariant();
    private static bool SameSecret(string a, string b) =>
        CryptographicOperations.FixedTimeEquals(Encoding.UTF8.GetBytes(a), Encoding.UTF8.GetBytes(b));

    public static Grant? GrantForId(string id)
    {
        lock (Gate) { Refrescar(); return Grants.TryGetValue(id, out var g) ? g : null; }
    }
    public static IReadOnlyList<Grant> All()
    {
        lock (Gate) { Refrescar(); return Grants.Values.ToList(); }
    }

    public static Grant Authorize(string id, string name, string level)
    {
        var g = new Grant { Id = id, Name = name, Token = NewSecret(), Level = level };
        lock (Gate)
        {
            // The secret is made outside the lock. Rereading first keeps grants written to the
            // file by someone else since the last read. An existing grant for this id is replaced,
            // so its old token stops working.
            Refrescar();   // sobre fresco, no pisar a otro que haya entrado el mismo segundo
            Grants[id] = g;
            // A grant lifts any earlier refusal.
            Denied.Remove(id);
            SaveLocked();
        }
        return g;
    }
    /// <summary>Un dispositivo revocado deja de entrar; el próximo intento le
    /// vuelve a pedir permiso.</summary>
    public static void Revoke(string id)
    {
        // Revoking does not mark the device as refused, so its next request is queued again.
        lock (Gate) { Refrescar(); Grants.Remove(id); SaveLocked(); }
    }

    public static bool Submit(Request request)
    {
        lock (Gate)
        {
            // At most 16 distinct devices wait at once. A device already waiting is not counted
            // against the cap, but TryAdd keeps its first request.
            if (!Pending.ContainsKey(request.Id) && Pending.Count >= MaxPending) return false;
            // This line is reached only when the cap leaves room or the device is already waiting.
            Denied.Remove(request.Id);   // la nueva solicitud es otra decisión
            return Pending.TryAdd(request.Id, request);
        }
    }

    /// <summary>Resuelve su solicitud — concede con el rol elegido, o un no
    /// (<paramref name="level"/> <c>null</c>): ese dispositivo queda vetado.</summary>
    public static Grant? Resolve(string id, string? level)
    {
        Request? req;
        lock (Gate)
        {
            // Without a pending request the device id doubles as its name.
            Pending.Remove(id, out req);
            if (level == null) Denied.Add(id);
        }
        // Authorize takes the lock again on its own, so removing the request and granting access
        // are two separate steps.
        return level == null ? null : Authorize(id, req?.Name ?? id, level);
    }
    public static bool IsWaiting(string id)
    {
        lock (Gate) return Pending.ContainsKey(id);
    }
    /// <summary>La primera de las que esperan — la atiende el diálogo común.</summary>
    public static Request? NextPending()
    {
        lock (Gate) return Pending.Values.FirstOrDefault();
    }

    /// <summary>Qué se sabe de este dispositivo: <c>granted</c>, <c>denied</c>
    /// o <c>pending</c>.</summary>
    public static string StateOf(string id)
    {
        lock (Gate)
        {
            // This reads the grants in memory without rereading the file. An unknown id is also
            // reported as "pending".
            if (Grants.ContainsKey(id)) return "granted";
            if (Denied.Contains(id)) return "denied";
        }
        return "pending";
    }

    public static void ClearPending()
    {
        // Refusals and waiting requests live only in memory and are never written to the grants
        // file.
        lock (Gate) { Pending.Clear(); Denied.Clear(); }
    }
}
