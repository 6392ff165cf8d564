// Stand-in de la libreta de equipos: POST y DELETE /api/equipo por http en 127.0.0.1. Comprueba que
// la huella sea el SHA-256 del certificado enviado y que la firma sea de ese certificado sobre el
// texto que firma GalroroInternet; guarda los equipos anotados.
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace FileExplorerDesktop;

public sealed class Libreta(int puerto, Action<string> log) : IDisposable
{
    private readonly HttpListener _http = new();

    public int Puerto => puerto;

    /// <summary>Los anotados: huella → host:puerto.</summary>
    public Dictionary<string, string> Equipos { get; } = [];

    public void Start()
    {
        _http.Prefixes.Add($"http://127.0.0.1:{puerto}/");
        _http.Start();
        new Thread(Atender) { IsBackground = true }.Start();
    }

    private void Atender()
    {
        while (true)
        {
            HttpListenerContext c;
            try { c = _http.GetContext(); }
            catch { return; }
            int estado;
            string cuerpo;
            try { (estado, cuerpo) = Responder(c.Request); }
            catch (Exception e) when (e is JsonException or FormatException or KeyNotFoundException or CryptographicException or InvalidOperationException)
            {
                (estado, cuerpo) = (400, $"{{\"error\":\"{e.GetType().Name}\"}}");
            }
            var bytes = Encoding.UTF8.GetBytes(cuerpo);
            c.Response.StatusCode = estado;
            c.Response.ContentType = "application/json";
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
            c.Response.Close();
        }
    }

    private (int, string) Responder(HttpListenerRequest pedido)
    {
        if (pedido.Url.AbsolutePath != "/api/equipo") return (404, "{\"error\":\"no_existe\"}");
        using var lector = new StreamReader(pedido.InputStream, Encoding.UTF8);
        using var doc = JsonDocument.Parse(lector.ReadToEnd());
        var e = doc.RootElement;
        var huella = e.GetProperty("huella").GetString()!;
        var ts = e.GetProperty("ts").GetInt64();
        var cert = new X509Certificate2(Convert.FromBase64String(e.GetProperty("certificado").GetString()!));
        if (Convert.ToHexString(SHA256.HashData(cert.RawData)).ToLowerInvariant() != huella)
            return (400, "{\"error\":\"huella\"}");

        var anotar = pedido.HttpMethod == "POST";
        var firmado = anotar
            ? $"anotar|{huella}|{e.GetProperty("sala").GetString()}|{e.GetProperty("host").GetString()}|{e.GetProperty("puerto").GetInt32()}|{ts}"
            : $"borrar|{huella}|{ts}";
        if (!Firmado(cert, firmado, Convert.FromBase64String(e.GetProperty("firma").GetString()!)))
        {
            log($"Libreta: firma que no es de {huella[..12]}…");
            return (401, "{\"error\":\"firma\"}");
        }
        lock (Equipos)
        {
            if (anotar)
            {
                Equipos[huella] = $"{e.GetProperty("host").GetString()}:{e.GetProperty("puerto").GetInt32()}";
                log($"Libreta: anotado {huella[..12]}… en {Equipos[huella]}");
                return (200, "{\"ok\":true}");
            }
            if (pedido.HttpMethod != "DELETE") return (405, "{\"error\":\"metodo\"}");
            if (!Equipos.Remove(huella)) return (404, "{\"error\":\"no_anotado\"}");
            log($"Libreta: borrado {huella[..12]}…");
            return (200, "{\"ok\":true}");
        }
    }

    private static bool Firmado(X509Certificate2 cert, string texto, byte[] firma)
    {
        var datos = Encoding.UTF8.GetBytes(texto);
        using var rsa = cert.GetRSAPublicKey();
        if (rsa is not null) return rsa.VerifyData(datos, firma, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var ecdsa = cert.GetECDsaPublicKey();
        return ecdsa is not null && ecdsa.VerifyData(datos, firma, HashAlgorithmName.SHA256);
    }

    public void Dispose() => _http.Close();
}
