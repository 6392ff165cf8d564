using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace FileExplorerDesktop;

public static class GalroroInternet
{
    /// <summary>
    /// Para que un equipo se anote y busque a los demás hace falta saber dónde queda la
    /// libreta de equipos. Esta es la que se usa si no hay otra configurada.
    /// </summary>
    public const string LibretaDeFabrica = "https://libreta.example:45443";

    /// <summary>
    /// This is read once, at type initialization. Later changes to the environment or the config
    /// apply only if this property is set again.
    /// </summary>
    public static string LibretaBase { get; set; } = LeerLibreta();

    /// <summary>
    /// Si la variable de entorno está puesta (útil para probar contra un servidor local) manda
    /// ella; si no, lo que se haya configurado en el programa, y si no, la de fábrica.
    /// </summary>
    private static string LeerLibreta()
    {
        string? env = Environment.GetEnvironmentVariable("GALRORO_LIBRETA");
        // The environment variable always wins and is trimmed here. The saved value is returned as
        // stored.
        if (!string.IsNullOrWhiteSpace(env)) return env.Trim().TrimEnd('/');

        try
        {
            string guardada = AppConfig.Load().SenalBase;
            if (!string.IsNullOrWhiteSpace(guardada)) return guardada;
        }
        catch
        {
            // Sin configuración guardada todavía: vale la de fábrica.
        }

        return LibretaDeFabrica;
    }

    /// <summary>True si la dirección de la libreta viene de la variable de entorno.</summary>
    public static bool LibretaVieneDelEntorno =>
        !string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("GALRORO_LIBRETA"));

    /// <summary>
    /// Qué tiene de malo una dirección que se va a guardar como la del servidor. Nada, si sirve.
    ///
    /// Sin cifrar por internet, la huella de cada equipo y lo que se anotó como publicado viajan
    /// a la vista y alguien en el medio podría redirigir los pedidos a otro lado. Sin cifrar sólo
    /// se consiente en la red de casa.
    /// </summary>
    public static string? PorQueNoSirve(string? texto)
    {
        string t = (texto ?? "").Trim().TrimEnd('/');
        if (t.Length == 0) return "Escribí una dirección, o volvé a la de fábrica.";
        // Only absolute http or https addresses get past this point. The result is null when the
        // address is usable, otherwise a message for the user.
        if (!Uri.TryCreate(t, UriKind.Absolute, out Uri? u) || (u.Scheme != Uri.UriSchemeHttp && u.Scheme != Uri.UriSchemeHttps))
            return "Eso no es una dirección. Va https:// y después el nombre o la IP, con el puerto si no es el 443.";
        if (string.IsNullOrEmpty(u.Host))
            return "Eso no es una dirección. Va https:// y después el nombre o la IP, con el puerto si no es el 443.";
        if (!string.IsNullOrEmpty(u.UserInfo) || u.AbsolutePath != "/" && u.AbsolutePath != "" || !string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment))
            return "Va sólo la dirección: sin carpetas, ni usuario, ni nada después del puerto.";
        if (u.Scheme == Uri.UriSchemeHttp && !EsDeLaRedDeCasa(u.Host))
            return "Sin cifrar sólo se acepta contra la red de casa. Desde internet tiene que ser https://, o la huella y la dirección de tus equipos viajan a la vista.";
        return null;
    }

    /// <summary>Lo que se acepta sin https: local, la misma máquina y la red de casa.</summary>
    private static bool EsDeLaRedDeCasa(string host)
    {
        // Uri.Host keeps brackets on IPv6 literals, e.g. "[::1]", so they are removed before
        // comparing.
        string h = host.ToLowerInvariant().Trim('[', ']');
        if (h == "localhost" || h == "::1" || h.EndsWith(".local")) return true;
        if (h.StartsWith("127.") || h.StartsWith("10.") || h.StartsWith("192.168.")) return true;
        string[] p = h.Split('.');
        return p.Length == 4 && p[0] == "172" && int.TryParse(p[1], out int b) && b is >= 16 and <= 31;
    }

    /// <summary>IP de la red de casa. UDP no manda nada, pero el sistema elige la interfaz.</summary>
    public static string IpLocal()
    {
        try
        {
            using Socket socket = new(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Connect("8.8.8.8", 80);
            return (socket.LocalEndPoint as IPEndPoint)?.Address.ToString() ?? "127.0.0.1";
        }
        catch
        {
            return "127.0.0.1";
        }
    }

    /// <summary>
    /// Sólo el que tenga la clave del certificado puede anotarse o borrarse: para eso firma cada
    /// pedido que manda a la libreta.
    /// </summary>
    private static string Firmar(string texto)
    {
        // Registration, removal and this signature all use the same certificate, so the directory
        // can tie each request to the sent certificate.
        X509Certificate2 cert = TlsIdentity.Certificate();
        byte[] datos = Encoding.UTF8.GetBytes(texto);
        using System.Security.Cryptography.RSA? rsa = cert.GetRSAPrivateKey();
        if (rsa is not null)
            return Convert.ToBase64String(rsa.SignData(datos, System.Security.Cryptography.HashAlgorithmName.SHA256,
                System.Security.Cryptography.RSASignaturePadding.Pkcs1));
        using System.Security.Cryptography.ECDsa? ecdsa = cert.GetECDsaPrivateKey();
        if (ecdsa is not null)
            return Convert.ToBase64String(ecdsa.SignData(datos, System.Security.Cryptography.HashAlgorithmName.SHA256));
        throw new InvalidOperationException("no sé cómo firmar con esa clave");
    }

    /// <summary>Quién firmó, para qué sala y para dónde apuntar.</summary>
    private sealed record EquipoRegistro(string certificado, string huella, string sala, string host, int puerto, long ts, string firma);

    /// <summary>Quién se borra, con su firma.</summary>
    private sealed record EquipoBaja(string certificado, string huella, long ts, string firma);

    /// <summary>
    /// Se anota. <paramref name="host"/> es a dónde deben apuntarle para hablarle a éste.
    /// La firma va con el pedido para que la libreta pueda validarlo.
    /// </summary>
    public static bool Anotarse(string host, int puerto, string sala = "", Action<string>? log = null)
    {
        try
        {
            string huella = TlsIdentity.Fingerprint();
            // Milliseconds since the Unix epoch, in UTC.
            long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string certificado = Convert.ToBase64String(TlsIdentity.Certificate().RawData);
            string firmado = $"anotar|{huella}|{sala}|{host}|{puerto}|{ts}";
            string json = JsonSerializer.Serialize(new EquipoRegistro(certificado, huella, sala, host, puerto, ts, Firmar(firmado)));
            using HttpResponseMessage r = Http.PostAsync($"{LibretaBase.TrimEnd('/')}/api/equipo",
                new StringContent(json, Encoding.UTF8, "application/json")).GetAwaiter().GetResult();
            if (!r.IsSuccessStatusCode)
            {
                // The rejection body is logged as received.
                log?.Invoke($"La libreta rechazó el registro: {r.Content.ReadAsStringAsync().GetAwaiter().GetResult()}");
                return false;
            }
            return true;
        }
        catch (Exception ex)
        {
            log?.Invoke($"No se pudo llegar a la libreta: {ex.Message}");
            return false;
        }
    }

    /// <summary>Se borra. Firmado con el mismo certificado, para que nadie más pueda bajar a alguien.</summary>
    public static bool Borrarse(Action<string>? log = null)
    {
        try
        {
            string huella = TlsIdentity.Fingerprint();
            long ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            string certificado = Convert.ToBase64String(TlsIdentity.Certificate().RawData);
            // The same rule applies as for registering: only huella and ts are signed, in this
            // order, with a "borrar" prefix so a registration signature can't be reused as a
            // removal.
            string firmado = $"borrar|{huella}|{ts}";
            string json = JsonSerializer.Serialize(new EquipoBaja(certificado, huella, ts, Firmar(firmado)));
            using HttpRequestMessage req = new(HttpMethod.Delete, $"{LibretaBase.TrimEnd('/')}/api/equipo")
            {
                Content = new StringContent(json, Encoding.UTF8, "application/json")
            };
            using HttpResponseMessage r = Http.Send(req);
            return r.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            log?.Invoke($"No se pudo borrar de la libreta: {ex.Message}");
            return false;
        }
    }

    /// <summary>Cuánto dura el puerto abierto en el router antes de vencer.</summary>
    private const int ArriendoSeg = 4 * 60 * 60;

    private const string BusquedaSsdp =
        "M-SEARCH * HTTP/1.1\r\n" +
        "HOST: 239.255.255.250:1900\r\n" +
        "MAN: \"ssdp:discover\"\r\n" +
        "MX: 2\r\n" +
        "ST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n\r\n";

    /// <summary>
    /// One client is shared by directory and router calls. Its 15-second timeout bounds every
    /// blocking call here, SOAP included.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// El router de casa, hablando por el estándar que ya trae. Si el router no tiene UPnP no hay
    /// nada que hacer por este lado y queda para el plan B.
    /// </summary>
    public sealed class Router
    {
        public string ControlUrl { get; }
        public string Tipo { get; }

        private Router(string controlUrl, string tipo)
        {
            ControlUrl = controlUrl;
            Tipo = tipo;
        }

        public static Router? Buscar(int esperaMs = 3000)
        {
            HashSet<string> locations = [];
            try
            {
                string ip = IpLocal();
                bool conInterfaz = ip != "127.0.0.1";
                using UdpClient udp = conInterfaz ? new UdpClient(new IPEndPoint(IPAddress.Parse(ip), 0)) : new UdpClient();
                // Binding to the local address and setting it as the multicast interface makes the
                // M-SEARCH leave through the same interface that routes to the internet, where the
                // gateway should answer.
                if (conInterfaz) udp.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface,
                    IPAddress.Parse(ip).GetAddressBytes());
                udp.EnableBroadcast = true;
                // When nothing arrives within the timeout, Receive throws SocketException, which
                // ends the loop below. A single wait can therefore run past the deadline.
                udp.Client.ReceiveTimeout = esperaMs;
                IPEndPoint destino = new(IPAddress.Parse("239.255.255.250"), 1900);
                // GALRORO_ROUTER (host:puerto) manda la búsqueda a otro lado, útil para probar contra un router local.
                string[] router = (Environment.GetEnvironmentVariable("GALRORO_ROUTER") ?? "").Trim().Split(':');
                if (router.Length == 2) destino = new(IPAddress.Parse(router[0]), int.Parse(router[1]));
                byte[] pedido = Encoding.ASCII.GetBytes(BusquedaSsdp);
                udp.Send(pedido, pedido.Length, destino);
                DateTime hasta = DateTime.UtcNow.AddMilliseconds(esperaMs);
                while (DateTime.UtcNow < hasta)
                {
                    try
                    {
                        IPEndPoint? quien = null;
                        byte[] resp = udp.Receive(ref quien);
                        string texto = Encoding.ASCII.GetString(resp);
                        Match m = Regex.Match(texto, @"LOCATION:\s*(\S+)", RegexOptions.IgnoreCase);
                        // Routers often answer several times with the same LOCATION. The set keeps
                        // one copy of each.
                        if (m.Success) locations.Add(m.Groups[1].Value.Trim());
                    }
                    catch (SocketException) { break; }
                }
            }
            catch { return null; }

            foreach (string loc in locations)
            {
                Router? r = Desde(loc);
                if (r is not null) return r;
            }
            return null;
        }

        private static Router? Desde(string location)
        {
            string xml;
            try
            {
                xml = Http.GetStringAsync(location).GetAwaiter().GetResult();
            }
            catch { return null; }

            // Cada <service> declara el tipo de servicio que ofrece y la ruta donde se le pide algo.
            foreach (Match svc in Regex.Matches(xml, @"<service>(.*?)</service>", RegexOptions.Singleline))
            {
                string s = svc.Groups[1].Value;
                Match tipo = Regex.Match(s, @"<serviceType>([^<]+)</serviceType>");
                if (!tipo.Success) continue;
                if (!tipo.Groups[1].Value.Contains("WANIPConnection") && !tipo.Groups[1].Value.Contains("WANPPPConnection")) continue;
                Match control = Regex.Match(s, @"<controlURL>([^<]+)</controlURL>");
                if (!control.Success) continue;
                try
                {
                    return new Router(new Uri(new Uri(location), control.Groups[1].Value.Trim()).ToString(), tipo.Groups[1].Value);
                }
                catch { return null; }
            }
            return null;
        }

        private string Invocar(string accion, params (string Nombre, object Valor)[] args)
        {
            StringBuilder cuerpo = new();
            foreach ((string nombre, object valor) in args) cuerpo.Append($"<{nombre}>{valor}</{nombre}>");
            string soap =
                "<?xml version=\"1.0\"?>\n" +
                "<s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\" s:encodingStyle=\"http://schemas.xmlsoap.org/soap/encoding/\">\n" +
                $"<s:Body><u:{accion} xmlns:u=\"{Tipo}\">{cuerpo}</u:{accion}></s:Body>\n" +
                "</s:Envelope>";

            using HttpRequestMessage req = new(HttpMethod.Post, ControlUrl);
            req.Content = new StringContent(soap, Encoding.UTF8, "text/xml");
            // The service type doubles as the body's namespace and the SOAPAction prefix, quoted
            // as "type#Action".
            req.Headers.TryAddWithoutValidation("SOAPAction", $"\"{Tipo}#{accion}\"");

            using HttpResponseMessage resp = Http.Send(req);
            string texto = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            if (!resp.IsSuccessStatusCode)
            {
                // El router explica el rechazo adentro de <errorDescription>.
                Match mal = Regex.Match(texto, @"<errorDescription>([^<]*)<");
                throw new InvalidOperationException(mal.Success ? mal.Groups[1].Value : $"HTTP {(int)resp.StatusCode}");
            }
            return texto;
        }

        /// <summary>La dirección pública del router hacia internet.</summary>
        public string? IpPublica()
        {
            try
            {
                Match m = Regex.Match(Invocar("GetExternalIPAddress"), @"<NewExternalIPAddress>([^<]*)<");
                string valor = m.Success ? m.Groups[1].Value : "";
                // An empty or blank address counts the same as a failure: null.
                return string.IsNullOrWhiteSpace(valor) ? null : valor;
            }
            catch { return null; }
        }

        /// <summary>Abre el <paramref name="puerto"/> externo y redirige hacia la máquina de casa.</summary>
        public string? Abrir(int puerto, string ipInterna, string descripcion = "Galroro")
        {
            string errorTemporal = "no se pudo";
            // The 4-hour lease is tried first and, if the router refuses it, the mapping is
            // retried with 0, which UPnP treats as no expiry. The result is null on success,
            // otherwise the message from the last attempt.
            foreach (int duracion in new[] { ArriendoSeg, 0 })
            {
                try
                {
                    Invocar("AddPortMapping",
                        ("NewRemoteHost", ""),
                        ("NewExternalPort", puerto),
                        ("NewProtocol", "TCP"),
                        ("NewInternalPort", puerto),
                        ("NewInternalClient", ipInterna),
                        ("NewEnabled", 1),
                        ("NewPortMappingDescription", descripcion),
                        ("NewLeaseDuration", duracion));
                    return null;
                }
                catch (Exception ex) { errorTemporal = ex.Message; }
            }
            return errorTemporal;
        }

        public bool Cerrar(int puerto)
        {
            try
            {
                Invocar("DeletePortMapping", ("NewRemoteHost", ""), ("NewExternalPort", puerto), ("NewProtocol", "TCP"));
                return true;
            }
            catch { return false; }
        }
    }

    /// <summary>Cada cuánto se confirma que el equipo sigue ahí, para que la libreta lo mantenga.</summary>
    private const int RefrescarCadaMs = 5 * 60_000;

    /// <summary>
    /// Abre el puerto en el router de casa y anota al equipo en la libreta, confirmándolo cada
    /// tanto para que lo mantenga. Si el router no tiene UPnP, no hay nada que hacer por acá.
    /// </summary>
    public sealed class TambienPorInternet
    {
        private readonly int _puerto;
        private readonly Action<string> _log;
        private Router? _router;
        private Thread? _hilo;

        /// <summary>La dirección por la que los ven, cuando consigue saberla.</summary>
        public string? IpPublica { get; private set; }

        public TambienPorInternet(int puerto, Action<string> log)
        {
            _puerto = puerto;
            _log = log;
        }

        public void Arrancar()
        {
            // Reset lets the same instance be started again after Parar.
            _parar.Reset();
            _hilo = new Thread(Trabajar) { IsBackground = true, Name = "galroro-internet" };
            _hilo.Start();
        }

        private void Trabajar()
        {
            string ip = IpLocal();

            // Parar puede vaciar _router mientras se busca o se abre: de acá en más vale el de este hilo.
            var router = _router = Router.Buscar();
            if (router is null)
            {
                _log("El router no habla UPnP: no puedo abrir el puerto solo.");
            }
            else
            {
                string? error = router.Abrir(_puerto, ip);
                if (error is not null)
                {
                    _log($"El router no quiso abrir el {_puerto}: {error}");
                    _router = null;
                }
                else if (_parar.IsSet)
                {
                    // Parar llegó antes de que el puerto quedara abierto: lo cierra este hilo.
                    router.Cerrar(_puerto);
                    _log($"Puerto {_puerto} cerrado");
                    return;
                }
                else
                {
                    IpPublica = router.IpPublica();
                    _log($"Puerto {_puerto} abierto, me ven en {IpPublica ?? "(no sé)"}");
                }
            }

            // This is reached with no public address both when no router was found and when
            // opening the port failed, because _router is then null and IpPublica is never set.
            if (string.IsNullOrEmpty(IpPublica)) { _log("Sin dirección pública no me anoto: nadie podría llegar."); return; }

            // Se repite y no sólo una vez: si el equipo no confirma de nuevo, la libreta lo va
            // sacando aunque siga abierto.
            while (!_parar.IsSet)
            {
                // El host que se anota es la dirección pública: es la única por donde puede llegarle alguien de afuera.
                if (Anotarse(IpPublica, _puerto, "", _log))
                    _log($"Anotado en la libreta como {IpPublica}:{_puerto}");
                // Waits 300000 ms (5 minutes) unless Parar sets the event, which ends the wait and
                // the loop right away. Registration happens first, so the first entry is
                // immediate.
                _parar.Wait(RefrescarCadaMs);
            }
        }

        private readonly ManualResetEventSlim _parar = new(false);

        public void Parar()
        {
            // The event is set before removing the entry, so the loop in Trabajar wakes and never
            // registers again after the removal. The thread is not joined.
            _parar.Set();
            // Removal is attempted even if registration never succeeded; Borrarse already catches
            // its own errors.
            try { Borrarse(_log); } catch { }
            if (_router is not null)
            {
                _router.Cerrar(_puerto);
                _log($"Puerto {_puerto} cerrado");
            }
            _router = null;
            IpPublica = null;
        }
    }
}
