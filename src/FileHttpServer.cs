using System.Drawing.Imaging;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace FileExplorerDesktop;

/// <summary>
/// El servidor HTTPS que ven los otros equipos (protocolo 2 de Galroro): pide acceso por
/// /galroro/pair, lista, baja, sube, crea carpetas y borra en las carpetas compartidas. Lee la
/// lista viva en cada pedido, así que compartir una carpeta más no obliga a reiniciarlo.
/// </summary>
public sealed class FileHttpServer(Func<IReadOnlyList<CarpetaCompartida>> carpetas, int port, Action<string> log)
{
    private const int BufferSize = 65536;

    private TcpListener? _oyente;
    /// <summary>Las conexiones abiertas: al apagar se cortan, para que nadie siga entrando.</summary>
    private readonly HashSet<TcpClient> _conexiones = [];

    public void Start()
    {
        var cert = TlsIdentity.Certificate();
        var oyente = new TcpListener(IPAddress.Any, port);
        oyente.Start();
        _oyente = oyente;
        new Thread(() => Aceptar(oyente, cert)) { IsBackground = true, Name = "galroro-http" }.Start();
    }

    public void Stop()
    {
        _oyente?.Stop();
        _oyente = null;
        lock (_conexiones)
        {
            foreach (var c in _conexiones) c.Close();
            _conexiones.Clear();
        }
    }

    private void Aceptar(TcpListener oyente, X509Certificate2 cert)
    {
        while (true)
        {
            TcpClient cliente;
            try { cliente = oyente.AcceptTcpClient(); }
            catch { return; }   // apagado
            lock (_conexiones) _conexiones.Add(cliente);
            new Thread(() => Atender(cliente, cert)) { IsBackground = true, Name = "galroro-conexion" }.Start();
        }
    }

    private void Atender(TcpClient cliente, X509Certificate2 cert)
    {
        try
        {
            cliente.ReceiveTimeout = 120_000;
            var remoto = ((IPEndPoint)cliente.Client.RemoteEndPoint).Address.ToString();
            using var ssl = new SslStream(cliente.GetStream(), false);
            ssl.AuthenticateAsServer(cert, false, SslProtocols.Tls12, false);
            while (Pedido.Leer(ssl) is { } pedido)
            {
                Respuesta respuesta;
                try { respuesta = Responder(pedido, remoto); }
                catch (Exception e) when (e is IOException or UnauthorizedAccessException)
                {
                    respuesta = Json(500, new { error = e.Message });
                }
                pedido.Descartar();
                respuesta.Escribir(ssl);
                if (pedido.Cerrar) break;
            }
        }
        catch { /* el otro lado cortó */ }
        finally
        {
            lock (_conexiones) _conexiones.Remove(cliente);
            cliente.Close();
        }
    }

    private Respuesta Responder(Pedido pedido, string remoto)
    {
        if (pedido.Ruta == GalroroAuth.InfoPath)
        {
            return Json(200, new Dictionary<string, object>
            {
                ["app"] = GalroroAuth.AppId, ["proto"] = GalroroAuth.Protocol, ["type"] = "pc", ["name"] = GalroroAuth.DeviceName,
                [GalroroAuth.VistasClave] = true, [GalroroAuth.RaizListaClave] = true,
            });
        }
        if (pedido.Ruta == GalroroAuth.PairPath) return Vincular(pedido, remoto);

        var grant = GalroroAuth.GrantForToken(pedido.Cabecera(GalroroAuth.TokenHeader));
        if (grant is null) return Json(401, new { error = "token" });

        var segmentos = pedido.Ruta.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
        var lista = carpetas();
        if (segmentos.Length == 0)
        {
            if (pedido.Metodo != "GET") return Json(404, new { error = "no_existe" });
            return Json(200, lista.Select(c => new { n = c.Nombre, p = "/" + c.Nombre, d = true, ro = c.SoloLectura }));
        }
        var carpeta = lista.FirstOrDefault(c => c.Nombre == segmentos[0]);
        if (carpeta is null) return Json(404, new { error = "no_existe" });
        var raiz = Path.GetFullPath(carpeta.Ruta);
        var local = Path.GetFullPath(Path.Combine([raiz, .. segmentos.Skip(1)]));
        // Nada que salga de la carpeta compartida ("..", una ruta absoluta en un segmento).
        if (!Dentro(local, raiz)) return Json(404, new { error = "no_existe" });

        if (pedido.Metodo == "GET") return Leer(pedido, local, "/" + string.Join("/", segmentos));

        if (pedido.Metodo is not ("POST" or "DELETE")) return Json(405, new { error = "metodo" });
        if (!grant.CanWrite || carpeta.SoloLectura) return Json(403, new { error = "solo_lectura" });
        if (pedido.Metodo == "DELETE")
        {
            // La carpeta compartida en sí no se borra: se deja de compartir desde este equipo.
            if (segmentos.Length == 1) return Json(403, new { error = "carpeta_compartida" });
            if (Directory.Exists(local)) Directory.Delete(local, recursive: true);
            else if (File.Exists(local)) File.Delete(local);
            else return Json(404, new { error = "no_existe" });
            log($"«{grant.Name}» borró {local}");
            return Json(200, new { ok = true });
        }
        if (pedido.Query.ContainsKey("mkdir"))
        {
            if (Directory.Exists(local) || File.Exists(local)) return Json(409, new { error = "ya_existe" });
            Directory.CreateDirectory(local);
            return Json(201, new { ok = true });
        }
        return Subir(pedido, local, grant);
    }

    private static bool Dentro(string ruta, string raiz)
    {
        var conBarra = raiz.EndsWith(Path.DirectorySeparatorChar.ToString()) ? raiz : raiz + Path.DirectorySeparatorChar;
        return ruta == raiz || ruta.StartsWith(conBarra, StringComparison.Ordinal);
    }

    private Respuesta Vincular(Pedido pedido, string remoto)
    {
        if (pedido.Metodo == "GET")
        {
            var quien = pedido.Query.TryGetValue("id", out var v) ? v : "";
            var estado = GalroroAuth.StateOf(quien);
            return estado == "granted" && GalroroAuth.GrantForId(quien) is { } g
                ? Json(200, new { state = estado, token = g.Token, level = g.Level })
                : Json(200, new { state = estado });
        }
        if (pedido.Metodo != "POST") return Json(405, new { error = "metodo" });

        string id, nombre;
        try
        {
            using var doc = JsonDocument.Parse(pedido.CuerpoEntero());
            id = doc.RootElement.TryGetProperty("id", out var i) ? i.GetString() ?? "" : "";
            nombre = doc.RootElement.TryGetProperty("name", out var n) ? n.GetString() ?? "" : "";
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException) { return Json(400, new { error = "json" }); }
        if (string.IsNullOrWhiteSpace(id)) return Json(400, new { error = "id" });

        if (GalroroAuth.GrantForId(id) is { } grant)
            return Json(200, new { state = "granted", token = grant.Token, level = grant.Level });
        if (!GalroroAuth.IsWaiting(id))
        {
            var quien = nombre.IfBlank(id);
            if (!GalroroAuth.Submit(new GalroroAuth.Request(id, quien, remoto)))
                return Json(429, new { error = "too_many_requests" });
            log($"«{quien}» ({remoto}) pide acceso");
        }
        return Json(200, new { state = "pending" });
    }

    private static Respuesta Leer(Pedido pedido, string local, string rutaRemota)
    {
        if (Directory.Exists(local))
        {
            var entradas = new DirectoryInfo(local).EnumerateFileSystemInfos()
                .OrderBy(i => i.Name, StringComparer.OrdinalIgnoreCase)
                .Select(i => new
                {
                    n = i.Name,
                    p = rutaRemota + "/" + i.Name,
                    d = i is DirectoryInfo,
                    s = i is FileInfo f ? f.Length : 0,
                    m = new DateTimeOffset(i.LastWriteTimeUtc).ToUnixTimeMilliseconds(),
                    c = i is DirectoryInfo dir ? Cuantos(dir) : 0,
                }).ToList();
            return Json(200, entradas);
        }
        if (!File.Exists(local)) return Json(404, new { error = "no_existe" });

        if (pedido.Query.ContainsKey("hash"))
        {
            using var sha = SHA256.Create();
            using var fs = File.OpenRead(local);
            return Json(200, new { sha256 = Convert.ToHexString(sha.ComputeHash(fs)).ToLowerInvariant() });
        }
        if (pedido.Query.TryGetValue(GalroroAuth.VistaParam, out var lado))
        {
            var vista = Vista(local, int.TryParse(lado, out var l) && l > 0 ? Math.Min(l, GalroroAuth.VistaMaxima) : GalroroAuth.VistaMaxima);
            return vista is null ? Json(404, new { error = "sin_vista" }) : new Respuesta(200, "image/jpeg", vista);
        }

        var largo = new FileInfo(local).Length;
        long desde = 0;
        var rango = pedido.Cabecera("Range");
        if (rango.StartsWith("bytes=") && long.TryParse(rango.Substring(6).Split('-')[0], out desde))
        {
            if (desde >= largo) return new Respuesta(416, "application/json", Encoding.UTF8.GetBytes("{}"))
            { Extra = { ["Content-Range"] = $"bytes */{largo}" } };
            return new Respuesta(206, "application/octet-stream", null) { Archivo = local, Desde = desde, Largo = largo - desde,
                Extra = { ["Content-Range"] = $"bytes {desde}-{largo - 1}/{largo}" } };
        }
        return new Respuesta(200, "application/octet-stream", null) { Archivo = local, Largo = largo };
    }

    private static int Cuantos(DirectoryInfo dir)
    {
        try { return dir.EnumerateFileSystemInfos().Count(); }
        catch { return 0; }
    }

    /// <summary>La imagen reducida a <paramref name="lado"/> como JPEG; <c>null</c> si no es una imagen.</summary>
    private static byte[]? Vista(string local, int lado)
    {
        try
        {
            using var original = Image.FromFile(local);
            var escala = Math.Min(1.0, (double)lado / Math.Max(original.Width, original.Height));
            using var chica = new Bitmap(original, Math.Max(1, (int)(original.Width * escala)), Math.Max(1, (int)(original.Height * escala)));
            using var salida = new MemoryStream();
            chica.Save(salida, ImageFormat.Jpeg);
            return salida.ToArray();
        }
        catch { return null; }
    }

    /// <summary>El cuerpo va a un temporal junto al destino; sólo si su SHA-256 es el anunciado pasa a su lugar.</summary>
    private Respuesta Subir(Pedido pedido, string carpeta, GalroroAuth.Grant grant)
    {
        if (!Directory.Exists(carpeta)) return Json(404, new { error = "no_existe" });
        var nombre = Uri.UnescapeDataString(pedido.Cabecera("X-Filename"));
        if (nombre.Length == 0 || nombre is "." or ".." || Path.GetFileName(nombre) != nombre) return Json(400, new { error = "nombre" });
        var destino = Path.Combine(carpeta, nombre);
        var temporal = destino + ".subiendo";
        string hash;
        try
        {
            using (var sha = SHA256.Create())
            using (var salida = new FileStream(temporal, FileMode.Create, FileAccess.Write, FileShare.None, BufferSize))
            {
                var buffer = new byte[BufferSize];
                int leidos;
                while ((leidos = pedido.LeerCuerpo(buffer)) > 0)
                {
                    salida.Write(buffer, 0, leidos);
                    sha.TransformBlock(buffer, 0, leidos, null, 0);
                }
                sha.TransformFinalBlock([], 0, 0);
                hash = Convert.ToHexString(sha.Hash).ToLowerInvariant();
            }
            if (!string.Equals(hash, pedido.Cabecera(GalroroAuth.HashHeader), StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(temporal);
                return Json(422, new { error = "hash" });
            }
            if (File.Exists(destino)) File.Delete(destino);
            File.Move(temporal, destino);
        }
        catch
        {
            try { File.Delete(temporal); } catch { }
            throw;
        }
        log($"«{grant.Name}» subió {destino}");
        return Json(201, new { ok = true });
    }

    private static Respuesta Json(int estado, object cuerpo)
        => new(estado, "application/json; charset=utf-8", JsonSerializer.SerializeToUtf8Bytes(cuerpo));

    /// <summary>Un pedido HTTP/1.1: la línea, las cabeceras y el cuerpo por leer.</summary>
    private sealed class Pedido
    {
        private Stream _red = Stream.Null;
        private long _restante;

        public string Metodo { get; private set; } = "";
        public string Ruta { get; private set; } = "/";
        public Dictionary<string, string> Query { get; } = new(StringComparer.Ordinal);
        private readonly Dictionary<string, string> _cabeceras = new(StringComparer.OrdinalIgnoreCase);
        public bool Cerrar => Cabecera("Connection").Equals("close", StringComparison.OrdinalIgnoreCase);

        public string Cabecera(string nombre) => _cabeceras.TryGetValue(nombre, out var v) ? v : "";

        /// <summary>El siguiente pedido de la conexión; <c>null</c> si el otro lado la cerró.</summary>
        public static Pedido? Leer(Stream red)
        {
            var linea = Linea(red);
            if (string.IsNullOrEmpty(linea)) return null;
            var partes = linea.Split(' ');
            if (partes.Length < 3) return null;
            var pedido = new Pedido { _red = red, Metodo = partes[0].ToUpperInvariant() };
            var objetivo = partes[1];
            var q = objetivo.IndexOf('?');
            pedido.Ruta = q < 0 ? objetivo : objetivo.Substring(0, q);
            if (q >= 0)
            {
                foreach (var par in objetivo.Substring(q + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
                {
                    var igual = par.IndexOf('=');
                    pedido.Query[Uri.UnescapeDataString(igual < 0 ? par : par.Substring(0, igual))] =
                        igual < 0 ? "" : Uri.UnescapeDataString(par.Substring(igual + 1));
                }
            }
            for (var h = Linea(red); !string.IsNullOrEmpty(h); h = Linea(red))
            {
                var dos = h!.IndexOf(':');
                if (dos > 0) pedido._cabeceras[h.Substring(0, dos).Trim()] = h.Substring(dos + 1).Trim();
            }
            long.TryParse(pedido.Cabecera("Content-Length"), out pedido._restante);
            // El HttpClient de Mono espera permiso antes de mandar el cuerpo.
            if (pedido.Cabecera("Expect").Equals("100-continue", StringComparison.OrdinalIgnoreCase))
            {
                var sigue = Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n");
                red.Write(sigue, 0, sigue.Length);
                red.Flush();
            }
            return pedido;
        }

        /// <summary>Una línea hasta CRLF, en UTF-8; <c>null</c> al final de la conexión.</summary>
        private static string? Linea(Stream red)
        {
            var bytes = new List<byte>();
            while (true)
            {
                var b = red.ReadByte();
                if (b < 0) return bytes.Count == 0 ? null : Encoding.UTF8.GetString(bytes.ToArray());
                if (b == '\n') return Encoding.UTF8.GetString(bytes.ToArray()).TrimEnd('\r');
                bytes.Add((byte)b);
            }
        }

        public int LeerCuerpo(byte[] buffer)
        {
            if (_restante <= 0) return 0;
            var leidos = _red.Read(buffer, 0, (int)Math.Min(buffer.Length, _restante));
            if (leidos <= 0) throw new IOException("el cuerpo llegó incompleto");
            _restante -= leidos;
            return leidos;
        }

        public string CuerpoEntero()
        {
            using var todo = new MemoryStream();
            var buffer = new byte[BufferSize];
            int leidos;
            while ((leidos = LeerCuerpo(buffer)) > 0) todo.Write(buffer, 0, leidos);
            return Encoding.UTF8.GetString(todo.ToArray());
        }

        /// <summary>Lo que quede del cuerpo se lee y se tira, para que el próximo pedido empiece en su lugar.</summary>
        public void Descartar()
        {
            var buffer = new byte[BufferSize];
            while (LeerCuerpo(buffer) > 0) { }
        }
    }

    private sealed class Respuesta(int estado, string tipo, byte[]? cuerpo)
    {
        public string? Archivo { get; init; }
        public long Desde { get; init; }
        public long Largo { get; init; }
        public Dictionary<string, string> Extra { get; } = [];

        public void Escribir(Stream red)
        {
            var largo = Archivo is null ? cuerpo?.Length ?? 0 : Largo;
            var cabecera = new StringBuilder($"HTTP/1.1 {estado} {Razon(estado)}\r\n")
                .Append($"Content-Type: {tipo}\r\nContent-Length: {largo}\r\n");
            foreach (var (k, v) in Extra) cabecera.Append($"{k}: {v}\r\n");
            var bytes = Encoding.ASCII.GetBytes(cabecera.Append("\r\n").ToString());
            red.Write(bytes, 0, bytes.Length);
            if (Archivo is null)
            {
                if (cuerpo is not null) red.Write(cuerpo, 0, cuerpo.Length);
            }
            else
            {
                using var fs = new FileStream(Archivo, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize);
                fs.Seek(Desde, SeekOrigin.Begin);
                var buffer = new byte[BufferSize];
                for (var falta = Largo; falta > 0;)
                {
                    var leidos = fs.Read(buffer, 0, (int)Math.Min(buffer.Length, falta));
                    if (leidos <= 0) throw new IOException("el archivo se achicó mientras se mandaba");
                    red.Write(buffer, 0, leidos);
                    falta -= leidos;
                }
            }
            red.Flush();
        }

        private static string Razon(int estado) => estado switch
        {
            200 => "OK", 201 => "Created", 206 => "Partial Content", 400 => "Bad Request", 401 => "Unauthorized",
            403 => "Forbidden", 404 => "Not Found", 405 => "Method Not Allowed", 409 => "Conflict",
            416 => "Range Not Satisfiable", 422 => "Unprocessable Entity", 429 => "Too Many Requests", _ => "Error",
        };
    }
}
