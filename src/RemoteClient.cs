/*
 * Talks to a file-sharing server on another machine over HTTPS. It pins the server's certificate
 * the first time it connects, pairs to get a token, then lists folders, downloads with resume and
 * SHA-256 checking, uploads with progress, and creates and deletes entries. All instances share
 * one HttpClient per host:port, held in a static map. Every request built through Request carries
 * the token stored in RemoteTokens. ThrowForStatus turns server replies into typed exceptions. A
 * 503 reply with error "timbre" means polling every two seconds, for up to two minutes, until the
 * other side answers.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;

namespace FileExplorerDesktop;

public sealed class RemoteClient
{
    /// <summary>
    /// Filled by ProbeAsync from /galroro/info: a missing string field becomes "", a missing proto
    /// becomes 0 and a missing boolean becomes false.
    /// </summary>
    public sealed record DeviceInfo(string App, int Proto, string Type, string Name, bool Vistas, bool RaizLista);

    /// <summary>
    /// Buffer size for the file streams and the chunk size when copying, in both download and
    /// upload.
    /// </summary>
    private const int BufferSize = 65536;

    public volatile bool Caido;

    // Un solo cliente por equipo: <c>HttpClient</c> es para compartirlo. Fuera del
    // cliente, para que todas las instancias de un mismo equipo compartan las
    // mismas conexiones.
    private static readonly Dictionary<string, HttpClient> Clients = new();
    /// <summary>
    /// Guards Clients, so that two concurrent first calls for the same host:port create only one
    /// client.
    /// </summary>
    private static readonly object ClientsGate = new();

    /// <summary>
    /// Limits both the pairing poll loop and the doorbell wait in WaitUntilAnsweredAsync.
    /// </summary>
    private static readonly TimeSpan PairTimeout = TimeSpan.FromMinutes(2);

    /// <summary>
    /// With a two-minute limit this gives at most about sixty polls per wait.
    /// </summary>
    private static readonly TimeSpan PairPoll = TimeSpan.FromSeconds(2);

    /// <summary>
    /// Keyed by the literal "host:port" text, so the same machine reached under two different host
    /// strings gets two clients and two pinned fingerprints.
    /// </summary>
    private static HttpClient ClientFor(string host, int port)
    {
        var key = $"{host}:{port}";
        lock (ClientsGate)
        {
            if (Clients.TryGetValue(key, out var existing)) return existing;

            var client = new HttpClient(new HttpClientHandler
            {
                    ServerCertificateCustomValidationCallback = (_, cert, _, _) =>
                    {
                        if (cert is null) return false;
                        // Lowercase hex of SHA-256 over the raw certificate bytes, 64 characters:
                        // the same form it is saved in and compared with.
                        var fp = Convert.ToHexString(SHA256.HashData(cert.GetRawCertData())).ToLowerInvariant();
                        // el certificado tiene que ser el fijado
                        var pinned = RemoteTokens.FingerprintFor(host, port);
                        // With no pin stored for this host:port, the certificate seen now is
                        // accepted and saved; every later handshake must match it.
                        if (pinned is null)
                        {
                            // Enlaces anteriores al fijado: se fija lo que se ve ahora.
                            RemoteTokens.SaveFingerprint(host, port, fp);
                            return true;
                        }
                        // Compares the ASCII bytes of both hex strings; FixedTimeEquals gives
                        // false when the lengths differ.
                        return CryptographicOperations.FixedTimeEquals(
                            Encoding.ASCII.GetBytes(fp), Encoding.ASCII.GetBytes(pinned));
                    },
            })
            {
                // Bajar una película entera no puede tener un límite de tiempo total corto,
                // pero sí tiene que poder cancelarse.
                Timeout = Timeout.InfiniteTimeSpan,
            };
            // Nothing here removes or disposes a client, so it stays for the life of the process
            // and every instance reuses it.
            Clients[key] = client;
            return client;
        }
    }

    /// <summary>
    /// Looked up on each access, taking ClientsGate every time.
    /// </summary>
    private HttpClient Http => ClientFor(Host, Port);

    public RemoteClient(string host, int port, string label)
    {
        Host = host;
        Port = port;
        // A blank label falls back to the host.
        Label = string.IsNullOrWhiteSpace(label) ? host : label;
    }

    public string Host { get; }
    public int Port { get; }
    public string Label { get; private set; }
    /// <summary>
    /// Both read RemoteTokens on every call, so they reflect a token saved by pairing or forgotten
    /// by ThrowForStatus straight away.
    /// </summary>
    public bool CanWrite => RemoteTokens.For(Host, Port)?.CanWrite ?? false;
    public bool HasToken => RemoteTokens.For(Host, Port) is not null;

    private string Base => $"https://{Host}:{Port}";

    /// <summary>
    /// Only requests built here carry the token; the pairing requests and ProbeAsync go out without
    /// it.
    /// </summary>
    private HttpRequestMessage Request(HttpMethod method, string url)
    {
        var req = new HttpRequestMessage(method, url);
        var token = RemoteTokens.For(Host, Port);
        if (token is not null) req.Headers.TryAddWithoutValidation("X-Galroro-Token", token.Token);
        return req;
    }

    /// <summary>Cada segmento de la ruta por separado: los "/" separan carpetas y no se
    /// escapan, pero un "?" o un "#" sí llevarían buena parte del nombre a la query string.</summary>
    private static string EncodePath(string path)
    {
        // Example: "Fotos/a?b#c.jpg" becomes "/Fotos/a%3Fb%23c.jpg", and "//x//y/" becomes "/x/y"
        // because empty segments are dropped.
        if (string.IsNullOrEmpty(path) || path == "/") return "/";
        return "/" + string.Join("/", path.Split('/', StringSplitOptions.RemoveEmptyEntries)
                                          .Select(Uri.EscapeDataString));
    }

    /// <summary>
    /// Set only by DaVistasAsync after a successful probe; false until then.
    /// </summary>
    public bool EsTelefono { get; private set; }
    /// <summary>El servidor nuevo: el primer <c>/?json=1</c> ya trae la raíz compartida.</summary>
    public bool RaizEsLista { get; private set; }

    /// <summary>Una vista previa reducida de <paramref name="path"/>, o <c>null</c> si no hay:
    /// el equipo no tiene vistas o no la pudo dar.
    /// Nunca lanza: la columna del medio prefiere no mostrar nada a romperse.</summary>
    public async Task<byte[]?> VistaAsync(string path, int lado, CancellationToken ct = default)
    {
        // The catch-all turns network errors, timeouts and cancellation by ct into null.
        try
        {
            // May probe the server once; after a successful probe the cached answer is used.
            if (!await DaVistasAsync(ct)) return null;
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // Linked, so either the caller's token or the twenty seconds ends the request.
            timeout.CancelAfter(TimeSpan.FromSeconds(20)); // la primera también decodifica el original
            // Example: path "Fotos/a.jpg" and lado 256 ask for "/Fotos/a.jpg?vista=256".
            using var req = Request(HttpMethod.Get, $"{Base}{EncodePath(path)}?vista={lado}");
            using var res = await Http.SendAsync(req, timeout.Token);
            if (!res.IsSuccessStatusCode) return null;
            return await res.Content.ReadAsByteArrayAsync(timeout.Token);
        }
        catch { return null; }
    }

    /// <summary>
    /// Null means not asked yet, or the last probe failed.
    /// </summary>
    private bool? _daVistas;

    /// <summary>Si el equipo da vistas, según <c>/galroro/info</c>; la respuesta queda guardada.
    /// Un servidor anterior no tiene <c>/galroro/info</c>: entonces no hay vistas.</summary>
    public async Task<bool> DaVistasAsync(CancellationToken ct = default)
    {
        if (_daVistas is { } v) return v;
        var info = await ProbeAsync(Host, Port, ct);
        if (info is null) return false;   // sin respuesta no se guarda nada: se vuelve a preguntar
        _daVistas = info.Vistas;
        EsTelefono = info.Type == "phone";
        // A phone counts as having a list root even when raizLista is absent.
        RaizEsLista = info.RaizLista || info.Type == "phone";
        return _daVistas.Value;
    }

    /// <summary>
    /// Uses the shared client, so the pinning callback runs here too: the first probe of a new
    /// host:port saves its fingerprint. No token is sent, and four seconds is the limit.
    /// </summary>
    public static async Task<DeviceInfo?> ProbeAsync(string host, int port, CancellationToken ct = default)
    {
        try
        {
            using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeout.CancelAfter(TimeSpan.FromSeconds(4));
            using var res = await ClientFor(host, port)
                .GetAsync($"https://{host}:{port}/galroro/info", timeout.Token);
            if (!res.IsSuccessStatusCode) return null;
            // A body that is not JSON throws here and ends as null.
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(timeout.Token));
            var e = doc.RootElement;
            return new DeviceInfo(
                Str(e, "app"),
                e.TryGetProperty("proto", out var proto) && proto.TryGetInt32(out var p) ? p : 0,
                Str(e, "type"),
                Str(e, "name"),
                e.TryGetProperty("vistas", out var vistas) && vistas.ValueKind == JsonValueKind.True,
                e.TryGetProperty("raizLista", out var lista) && lista.ValueKind == JsonValueKind.True);
        }
        catch { return null; }
    }

    /// <summary>
    /// Missing, null or non-string values give "". On a root that is not an object TryGetProperty
    /// throws, so callers wrap it in try.
    /// </summary>
    private static string Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() ?? "" : "";

    /// <summary>Pide acceso al equipo.
    ///
    /// <paramref name="onPending"/> se llama cuando el pedido queda esperando la respuesta
    /// del otro lado.</summary>
    public async Task<PairOutcome> PairAsync(Action? onPending = null,
        int? shareBackPort = null,
        CancellationToken ct = default,
        Action? onRinging = null)
    {
        // The same id goes in the POST and in every poll, so the server can match them.
        var id = RemoteTokens.ClientIdFor(Host, Port);
        var body = new Dictionary<string, object?> { ["id"] = id, ["name"] = GalroroAuth.DeviceName };
        // Only a positive port is sent; null or 0 leaves it out.
        if (shareBackPort is > 0) body["port"] = shareBackPort.Value;

        try
        {
            // Built directly instead of through Request: pairing is what gets the token.
            using var post = new HttpRequestMessage(HttpMethod.Post, Base + "/galroro/pair")
            {
                Content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"),
            };
            using var first = await Http.SendAsync(post, ct);
            var firstJson = await first.Content.ReadAsStringAsync(ct);
            // An immediate grant saves the token and then waits at the doorbell; onRinging falls
            // back to onPending when not given.
            if (StoreIfGranted(firstJson))
                return await PassTheDoorbellAsync(onRinging ?? onPending, ct);
            // Any other first reply, including an error other than too_many_requests, goes on to
            // polling.
            if (ErrorOf(firstJson) == "too_many_requests") return PairOutcome.Busy;
        }
        catch (OperationCanceledException) { throw; }
        catch { return PairOutcome.Unreachable; }

        // Called once, before the first poll.
        onPending?.Invoke();

        var deadline = DateTime.UtcNow + PairTimeout;
        while (DateTime.UtcNow < deadline)
        {
            // The delay comes before each poll, so the first poll is two seconds after the POST.
            await Task.Delay(PairPoll, ct);
            string json;
            try
            {
                using var res = await Http.GetAsync(Base + "/galroro/pair?id=" + Uri.EscapeDataString(id), ct);
                json = await res.Content.ReadAsStringAsync(ct);
            }
            catch (OperationCanceledException) { throw; }
            catch { continue; }

            if (StoreIfGranted(json)) return await PassTheDoorbellAsync(onRinging ?? onPending, ct);
            // Any state other than granted or denied keeps polling.
            if (StateOf(json) == "denied") return PairOutcome.Denied;
        }
        return PairOutcome.TimedOut;
    }

    /// <summary>El campo <c>error</c> del cuerpo.</summary>
    private static string ErrorOf(string json) => FieldOf(json, "error");

    private static string StateOf(string json) => FieldOf(json, "state");

    /// <summary>
    /// Gives "" when the text is not JSON or its root is not an object.
    /// </summary>
    private static string FieldOf(string json, string name)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            return Str(doc.RootElement, name);
        }
        catch { return ""; }
    }

    /// <summary>Guarda el token y devuelve <c>true</c> si el cuerpo trae uno válido.</summary>
    private bool StoreIfGranted(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            // A grant needs state "granted" and a token that is not blank; otherwise nothing is
            // saved.
            if (Str(root, "state") != "granted") return false;
            var token = Str(root, "token");
            if (string.IsNullOrWhiteSpace(token)) return false;
            var level = Str(root, "level");
            // An empty level is saved as "r".
            RemoteTokens.Save(Host, Port, token, string.IsNullOrEmpty(level) ? "r" : level);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Con el acceso otorgado, espera hasta dos minutos a que atiendan el timbre del otro lado.</summary>
    private async Task<PairOutcome> PassTheDoorbellAsync(Action? onRinging, CancellationToken ct)
    {
        try
        {
            // The token is already saved here, so Ringing still leaves the device paired; the
            // caller only learns that nobody answered in two minutes.
            await WaitUntilAnsweredAsync(onRinging: onRinging, ct: ct);
            return PairOutcome.Granted;
        }
        catch (OperationCanceledException) { throw; }
        catch (RingingException) { return PairOutcome.Ringing; }
        catch (SuspendedException) { return PairOutcome.Suspended; }
    }

    /// <summary>Si el fallo es una caída de la conexión y no una respuesta del otro equipo.
    /// <c>TaskCanceledException</c> con un <c>TimeoutException</c> adentro es la del <c>HttpClient</c>,
    /// con su tiempo de espera vencido; una cancelación pedida no cuenta.</summary>
    public static bool EsCaidaDeConexion(Exception fallo)
    {
        // Walks the inner-exception chain and the first match decides. An HttpRequestException
        // counts as a drop at the outer level; one of this class's own exceptions counts as a
        // reply even when it wraps something else.
        for (var e = fallo; e is not null; e = e.InnerException)
        {
            if (e is RevokedException or ReadOnlyException or NotFoundException
                  or CorruptTransferException or BadResponseException or RingingException or SuspendedException) return false;
            if (e is System.Net.Sockets.SocketException || e is HttpRequestException
                  || e is AuthenticationException || e is TimeoutException) return true;
            // A TaskCanceledException with no inner exception, as from a requested cancellation,
            // reaches the end of the chain and gives false.
            if (e is TaskCanceledException { InnerException: TimeoutException }) return true;
        }
        return false;
    }

    /// <summary>
    /// Order matters: a 403 with error "suspendido" is checked before a plain 403, and a 503
    /// without "timbre" falls to the default.
    /// </summary>
    private void ThrowForStatus(HttpResponseMessage res)
    {
        if (res.IsSuccessStatusCode) return;
        switch (res.StatusCode)
        {
            case HttpStatusCode.Unauthorized:
                // Once forgotten, HasToken becomes false and later requests go out without the
                // header.
                RemoteTokens.Forget(Host, Port); // no insistir con un token que ya no vale
                throw new RevokedException();
            case HttpStatusCode.Forbidden when ErrorBodyOf(res) == "suspendido":
                throw new SuspendedException();
            case HttpStatusCode.Forbidden:
                throw new ReadOnlyException();
            case HttpStatusCode.ServiceUnavailable when ErrorBodyOf(res) == "timbre":
                throw new RingingException();
            case HttpStatusCode.NotFound:
                throw new NotFoundException();
            // 416 comes from a resumed download whose Range start is beyond the remote file.
            case HttpStatusCode.RequestedRangeNotSatisfiable:
                throw new BadResponseException("El archivo cambió de tamaño del otro lado");
            default:
                throw new BadResponseException($"El otro equipo contestó {(int)res.StatusCode} {res.ReasonPhrase}");
        }
    }

    private static string ErrorBodyOf(HttpResponseMessage res)
    {
        // Reads the body synchronously; a body it cannot read or parse gives "".
        try { return FieldOf(res.Content.ReadAsStringAsync().GetAwaiter().GetResult(), "error"); }
        catch { return ""; }
    }

    /// <summary>
    /// Asks for the root listing. Only a 503 with error "timbre" counts as ringing; any other
    /// failure gives false, so a network error ends the wait as if someone had answered.
    /// </summary>
    private async Task<bool> IsRingingAsync(CancellationToken ct)
    {
        try
        {
            using var req = Request(HttpMethod.Get, Base + "/?json=1");
            using var res = await Http.SendAsync(req, ct);
            return res.StatusCode == HttpStatusCode.ServiceUnavailable && ErrorBodyOf(res) == "timbre";
        }
        catch (OperationCanceledException) { throw; }
        catch { return false; }
    }

    /// <summary>Si suena el timbre, pregunta cada dos segundos hasta que atienden.</summary>
    public async Task WaitUntilAnsweredAsync(Action? onRinging = null, CancellationToken ct = default)
    {
        // When it is not ringing this returns at once and onRinging is not called.
        if (!await IsRingingAsync(ct)) return;
        onRinging?.Invoke();
        var deadline = DateTime.UtcNow + PairTimeout;
        while (DateTime.UtcNow < deadline)
        {
            await Task.Delay(PairPoll, ct);
            if (!await IsRingingAsync(ct)) return;
        }
        // Still ringing after two minutes.
        throw new RingingException();
    }

    /// <summary>
    /// EsCaidaDeConexion treats all seven exception types below as replies from the other machine,
    /// not as connection drops.
    /// </summary>
    public sealed class RevokedException : Exception
    { public RevokedException() : base("El otro equipo ya no autoriza este acceso") { } }
    public sealed class ReadOnlyException : Exception
    { public ReadOnlyException() : base("El acceso concedido es de sólo lectura") { }
      /// <summary>
      /// Used by NegarSiEsSoloLectura for a message that names the folder and the label.
      /// </summary>
      public ReadOnlyException(string motivo) : base(motivo) { } }
    public sealed class NotFoundException : Exception
    { public NotFoundException() : base("Ya no está en el otro equipo") { } }
    public sealed class RingingException : Exception
    { public RingingException() : base("Sonó el timbre del otro equipo y falta que atiendan") { } }
    public sealed class SuspendedException : Exception
    { public SuspendedException() : base("El otro equipo cortó el acceso. Siguen vinculados: su dueño lo puede volver a habilitar.") { } }
    public sealed class CorruptTransferException : Exception
    { public CorruptTransferException(string message) : base(message) { } }
    public sealed class BadResponseException : Exception
    { public BadResponseException(string message) : base(message) { } }

    // --- operaciones

    /// <summary>Lista una carpeta; si suena el timbre, espera a que atiendan y la vuelve a pedir.</summary>
    public async Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken ct = default)
    {
        // Retries once only: a second RingingException, or one thrown by the two-minute wait,
        // reaches the caller.
        try { return await ListOnceAsync(path, ct); }
        catch (RingingException) { await WaitUntilAnsweredAsync(ct: ct); return await ListOnceAsync(path, ct); }
    }

    private async Task<IReadOnlyList<RemoteEntry>> ListOnceAsync(string path, CancellationToken ct)
    {
        using var req = Request(HttpMethod.Get, Base + EncodePath(path) + "?json=1");
        using var res = await Http.SendAsync(req, ct);
        ThrowForStatus(res);
        var json = await res.Content.ReadAsStringAsync(ct);
        var entries = new List<RemoteEntry>();
        using var doc = JsonDocument.Parse(json);
        // A root that is not an array gives an empty list and returns before the read-only set is
        // touched.
        if (doc.RootElement.ValueKind != JsonValueKind.Array) return entries;
        foreach (var e in doc.RootElement.EnumerateArray())
        {
            // Each missing or mistyped field falls back to "", false or 0, so one malformed entry
            // does not fail the whole listing.
            entries.Add(new RemoteEntry(
                Str(e, "n"), Str(e, "p"),
                e.TryGetProperty("d", out var d) && d.ValueKind == JsonValueKind.True,
                e.TryGetProperty("s", out var s) && s.TryGetInt64(out var sv) ? sv : 0,
                e.TryGetProperty("m", out var m) && m.TryGetInt64(out var mv) ? mv : 0,
                e.TryGetProperty("c", out var c) && c.TryGetInt32(out var cv) ? cv : 0,
                e.TryGetProperty("ro", out var ro) && ro.ValueKind == JsonValueKind.True));
        }
        // Runs only for the root ("", "/" or "//" after trimming) and replaces the whole set by
        // entry Name. The lock covers concurrent calls to EsSoloLectura.
        if (path.Trim('/').Length == 0) lock (_soloLectura)
        {
            _soloLectura.Clear();
            foreach (var e in entries) if (e.ReadOnly) _soloLectura.Add(e.Name);
        }
        return entries;
    }

    /// <summary>Las carpetas compartidas de sólo lectura, según la última vez que se listó la raíz.</summary>
    private readonly HashSet<string> _soloLectura = new(StringComparer.Ordinal);

    /// <summary>Si la carpeta compartida de <paramref name="remotePath"/> es de sólo lectura.
    /// Antes de listar la raíz no se sabe nada y da <c>false</c>.</summary>
    public bool EsSoloLectura(string remotePath)
    {
        // Example: "/Fotos/2020/a.jpg" gives "Fotos"; "/" gives "", so the root itself is never
        // read-only.
        var carpeta = NombreDeCarpeta(remotePath);
        if (carpeta.Length == 0) return false;
        lock (_soloLectura) return _soloLectura.Contains(carpeta);
    }

    public static string NombreDeCarpeta(string remotePath)
    {
        var trimmed = remotePath.Trim('/');
        var slash = trimmed.IndexOf('/');
        return slash < 0 ? trimmed : trimmed[..slash];
    }

    /// <summary>
    /// A local check only: before the root is listed it passes, and the server's 403 then reaches
    /// the caller as ReadOnlyException through ThrowForStatus.
    /// </summary>
    private void NegarSiEsSoloLectura(string remotePath)
    {
        if (EsSoloLectura(remotePath))
            throw new ReadOnlyException($"«{NombreDeCarpeta(remotePath)}» es de sólo lectura en {Label}");
    }

    public async Task DownloadAsync(string remotePath, string localPath, long expectedSize, Action<long, long>? progress = null,
                                    CancellationToken ct = default)
    {
        // The .part file is kept when a download fails, so the next call resumes from its length.
        var partPath = localPath + ".part";
        long resumeFrom = 0;
        try { if (File.Exists(partPath)) resumeFrom = new FileInfo(partPath).Length; }
        catch { resumeFrom = 0; }
        // Example: expectedSize 1000 with a 1000-byte part starts again from 0 instead of asking
        // for an empty range.
        if (expectedSize > 0 && resumeFrom >= expectedSize) resumeFrom = 0;

        using var req = Request(HttpMethod.Get, Base + EncodePath(remotePath));
        // Sends "bytes=N-", meaning from N to the end.
        if (resumeFrom > 0) req.Headers.Range = new RangeHeaderValue(resumeFrom, null);

        // ResponseHeadersRead streams the body instead of buffering a whole file in memory.
        using var res = await Http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);
        ThrowForStatus(res);

        if (resumeFrom > 0)
        {
            var contentRange = res.Content.Headers.ContentRange;
            // A server that ignored the range (200) or started elsewhere means starting over.
            // Example: resuming at 500 and getting 200 sets resumeFrom to 0 and deletes the part.
            if (res.StatusCode != HttpStatusCode.PartialContent || contentRange?.From != resumeFrom)
            {
                resumeFrom = 0;
                try { File.Delete(partPath); } catch { }
            }
        }

        // Example: resuming at 500 with no expectedSize and "bytes 500-999/1000" gives 1000. With
        // no size headers and no resume, total is 0 and the completeness check is skipped.
        var total = expectedSize > 0
            ? expectedSize
            : res.Content.Headers.ContentRange?.Length
              ?? (res.Content.Headers.ContentLength.GetValueOrDefault() + resumeFrom);

        Directory.CreateDirectory(Path.GetDirectoryName(localPath)!);
        long done = resumeFrom;

        using (var input = await res.Content.ReadAsStreamAsync(ct))
        using (var output = new FileStream(partPath,
            resumeFrom > 0 ? FileMode.OpenOrCreate : FileMode.Create,
            FileAccess.Write, FileShare.None, BufferSize))
        {
            // Cuts off anything past resumeFrom and writes from there on.
            output.SetLength(resumeFrom);
            output.Seek(resumeFrom, SeekOrigin.Begin);
            var buffer = new byte[BufferSize];
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                // done includes the resumed bytes, so progress continues from where the last
                // attempt stopped.
                progress?.Invoke(done, total);
            }
        }

        // The .part file stays, so a retry resumes from what arrived.
        if (total > 0 && done != total)
        {
            throw new IOException($"Descarga incompleta: {done} de {total} bytes");
        }

        // An existing destination is replaced. A failed delete is ignored, and Move then throws.
        try { if (File.Exists(localPath)) File.Delete(localPath); } catch { }
        File.Move(partPath, localPath);

        // que lo de acá sea lo de allá
        await VerifyDownloadAsync(remotePath, localPath, ct);
    }

    /// <summary>Compara el SHA-256 del archivo bajado con el que da el otro equipo
    /// (<c>?hash=1</c>); si no coincide, lo borra.</summary>
    private async Task VerifyDownloadAsync(string remotePath, string localPath, CancellationToken ct)
    {
        var expected = await RemoteHashAsync(remotePath, ct);
        if (expected is null) return; // otro equipo, servidor viejo: no hay contra qué medir
        var actual = await Sha256Async(localPath, ct);
        // Case-insensitive, because the server's hex may be uppercase while the local hex is
        // lowercase.
        if (string.Equals(actual, expected, StringComparison.OrdinalIgnoreCase)) return;
        try { File.Delete(localPath); } catch { }
        throw new CorruptTransferException(
            $"Lo que llegó no es lo que salió (hash {actual[..8]}… en vez de {expected[..8]}…)");
    }

    private async Task<string?> RemoteHashAsync(string remotePath, CancellationToken ct)
    {
        try
        {
            using var req = Request(HttpMethod.Get, Base + EncodePath(remotePath) + "?hash=1");
            using var res = await Http.SendAsync(req, ct);
            if (!res.IsSuccessStatusCode) return null;
            using var doc = JsonDocument.Parse(await res.Content.ReadAsStringAsync(ct));
            // A missing sha256 gives null; a non-string value throws and is caught as null.
            return doc.RootElement.TryGetProperty("sha256", out var h) ? h.GetString() : null;
        }
        catch { return null; }
    }

    private static async Task<string> Sha256Async(string path, CancellationToken ct)
    {
        using var sha = SHA256.Create();
        using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize, useAsync: true);
        // Reads the whole file; the result is lowercase hex, 64 characters.
        var hash = sha.ComputeHash(fs);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }

    /// <summary><paramref name="name"/>, si viene, reemplaza el nombre del archivo local en el otro equipo.</summary>
    public async Task UploadAsync(string localPath, string remoteDir, Action<long, long>? progress = null,
                                  CancellationToken ct = default, string? name = null)
    {
        // Checked before opening the local file, so a known read-only folder fails without any
        // I/O.
        NegarSiEsSoloLectura(remoteDir);
        var info = new FileInfo(localPath);
        var total = info.Length;
        using var source = new FileStream(localPath, FileMode.Open, FileAccess.Read, FileShare.Read, BufferSize);
        using var req = Request(HttpMethod.Post, Base + EncodePath(remoteDir));
        // Length is known up front, so the body is sent with Content-Length and progress is
        // reported per chunk.
        var content = new ProgressStreamContent(source, total, progress, BufferSize);
        content.Headers.ContentType = new MediaTypeHeaderValue("application/octet-stream");
        content.Headers.ContentLength = total;
        req.Content = content;
        // Una cabecera sólo lleva ASCII: el nombre va escapado como en la dirección.
        req.Headers.TryAddWithoutValidation("X-Filename", Uri.EscapeDataString(name ?? info.Name));
        // Hashes the file before sending, so it is read twice; the server compares this hash and
        // answers 422 on mismatch.
        req.Headers.TryAddWithoutValidation("X-Galroro-Sha256", await Sha256Async(localPath, ct));

        using var res = await Http.SendAsync(req, ct);
        // Checked before ThrowForStatus, which would otherwise report 422 as a
        // BadResponseException.
        if (res.StatusCode == (HttpStatusCode)422)
            throw new CorruptTransferException("El otro equipo recibió el archivo dañado");
        ThrowForStatus(res);
    }

    public async Task<bool> MkdirAsync(string remotePath, CancellationToken ct = default)
    {
        NegarSiEsSoloLectura(remotePath);
        using var req = Request(HttpMethod.Post, Base + EncodePath(remotePath) + "?mkdir=1");
        // An empty body with an explicit zero length.
        req.Content = new ByteArrayContent([]);
        req.Content.Headers.ContentLength = 0;
        using var res = await Http.SendAsync(req, ct);
        // 409 Conflict gives false instead of throwing; other failures go through ThrowForStatus.
        if (res.StatusCode == HttpStatusCode.Conflict) return false;
        ThrowForStatus(res);
        return true;
    }

    public async Task DeleteAsync(string remotePath, CancellationToken ct = default)
    {
        // Like the other writes, blocked locally only when the folder is known to be read-only.
        NegarSiEsSoloLectura(remotePath);
        using var req = Request(HttpMethod.Delete, Base + EncodePath(remotePath));
        using var res = await Http.SendAsync(req, ct);
        ThrowForStatus(res);
    }

    /// <summary>Sube el archivo en trozos e informa el progreso después de cada uno.</summary>
    private sealed class ProgressStreamContent(Stream source, long total, Action<long, long>? progress, int bufferSize)
        : HttpContent
    {
        /// <summary>
        /// Reads source from its current position to the end, writing and reporting after each
        /// chunk; this overload gets no cancellation token.
        /// </summary>
        protected override async Task SerializeToStreamAsync(Stream stream, TransportContext? context)
        {
            var buffer = new byte[bufferSize];
            long sent = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await stream.WriteAsync(buffer.AsMemory(0, read));
                sent += read;
                progress?.Invoke(sent, total);
            }
        }

        /// <summary>
        /// Always reports the given total, which becomes the request's Content-Length.
        /// </summary>
        protected override bool TryComputeLength(out long length)
        {
            length = total;
            return true;
        }
    }
}
