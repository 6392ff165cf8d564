// Stand-in del router de casa con UPnP (una Internet Gateway Device): contesta la búsqueda SSDP,
// sirve su descripción con un servicio WANIPConnection y atiende AddPortMapping,
// GetExternalIPAddress y DeletePortMapping sobre los mapeos que guarda. Sólo en 127.0.0.1.
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace FileExplorerDesktop;

public sealed class RouterDeCasa(int puertoSsdp, int puertoHttp, Action<string> log) : IDisposable
{
    private const string Servicio = "urn:schemas-upnp-org:service:WANIPConnection:1";

    private readonly UdpClient _ssdp = new(new IPEndPoint(IPAddress.Loopback, puertoSsdp));
    private readonly HttpListener _http = new();

    public int PuertoSsdp => ((IPEndPoint)_ssdp.Client.LocalEndPoint).Port;

    /// <summary>Los puertos abiertos: (puerto externo, protocolo) → cliente interno:puerto.</summary>
    public Dictionary<(int Puerto, string Protocolo), string> Mapeos { get; } = [];

    public void Start()
    {
        _http.Prefixes.Add($"http://127.0.0.1:{puertoHttp}/");
        _http.Start();
        new Thread(ContestarBusquedas) { IsBackground = true }.Start();
        new Thread(Atender) { IsBackground = true }.Start();
    }

    private void ContestarBusquedas()
    {
        while (true)
        {
            IPEndPoint? quien = null;
            byte[] pedido;
            try { pedido = _ssdp.Receive(ref quien); }
            catch { return; }
            // Any M-SEARCH is answered here whatever its ST line asks for, and the reply carries
            // only CACHE-CONTROL, ST and LOCATION, without the USN, EXT and SERVER headers a UPnP
            // device sends.
            if (!Encoding.ASCII.GetString(pedido).StartsWith("M-SEARCH")) continue;
            log($"Router: búsqueda de {quien}");
            var respuesta = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nCACHE-CONTROL: max-age=120\r\n" +
                "ST: urn:schemas-upnp-org:device:InternetGatewayDevice:1\r\n" +
                $"LOCATION: http://127.0.0.1:{puertoHttp}/rootDesc.xml\r\n\r\n");
            _ssdp.Send(respuesta, respuesta.Length, quien);
        }
    }

    private void Atender()
    {
        while (true)
        {
            HttpListenerContext c;
            try { c = _http.GetContext(); }
            catch { return; }
            var (estado, cuerpo) = c.Request.Url.AbsolutePath == "/rootDesc.xml" ? (200, Descripcion()) : Controlar(c.Request);
            var bytes = Encoding.UTF8.GetBytes(cuerpo);
            c.Response.StatusCode = estado;
            c.Response.ContentType = "text/xml; charset=utf-8";
            c.Response.OutputStream.Write(bytes, 0, bytes.Length);
            c.Response.Close();
        }
    }

    private static string Descripcion() =>
        "<?xml version=\"1.0\"?><root xmlns=\"urn:schemas-upnp-org:device-1-0\"><device>" +
        "<deviceType>urn:schemas-upnp-org:device:InternetGatewayDevice:1</deviceType><friendlyName>Router de prueba</friendlyName>" +
        $"<serviceList><service><serviceType>{Servicio}</serviceType><serviceId>urn:upnp-org:serviceId:WANIPConn1</serviceId>" +
        "<controlURL>/ctl/IPConn</controlURL><SCPDURL>/WANIPCn.xml</SCPDURL></service></serviceList></device></root>";

    private (int, string) Controlar(HttpListenerRequest pedido)
    {
        string soap;
        using (var lector = new StreamReader(pedido.InputStream, Encoding.UTF8)) soap = lector.ReadToEnd();
        var accion = (pedido.Headers["SOAPAction"] ?? "").Trim('"').Split('#').Last();
        string Arg(string nombre) => Regex.Match(soap, $"<{nombre}>([^<]*)</{nombre}>").Groups[1].Value;
        lock (Mapeos)
        {
            switch (accion)
            {
                case "AddPortMapping":
                    // NewLeaseDuration is only logged and NewRemoteHost is never read: the mapping
                    // stays until DeletePortMapping, whereas a UPnP router drops it once the lease
                    // runs out.
                    var clave = (int.Parse(Arg("NewExternalPort")), Arg("NewProtocol"));
                    Mapeos[clave] = $"{Arg("NewInternalClient")}:{Arg("NewInternalPort")}";
                    log($"Router: abre {clave.Item1}/{clave.Item2} hacia {Mapeos[clave]} por {Arg("NewLeaseDuration")} s");
                    return (200, Respuesta(accion, ""));
                case "GetExternalIPAddress":
                    log("Router: da su dirección pública 127.0.0.1");
                    return (200, Respuesta(accion, "<NewExternalIPAddress>127.0.0.1</NewExternalIPAddress>"));
                case "DeletePortMapping":
                    var cual = (int.Parse(Arg("NewExternalPort")), Arg("NewProtocol"));
                    if (!Mapeos.Remove(cual)) return (500, Falla(714, "NoSuchEntryInArray"));
                    log($"Router: cierra {cual.Item1}/{cual.Item2}");
                    return (200, Respuesta(accion, ""));
                default:
                    return (500, Falla(401, "Invalid Action"));
            }
        }
    }

    private static string Respuesta(string accion, string cuerpo) =>
        "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body>" +
        $"<u:{accion}Response xmlns:u=\"{Servicio}\">{cuerpo}</u:{accion}Response></s:Body></s:Envelope>";

    private static string Falla(int codigo, string descripcion) =>
        "<?xml version=\"1.0\"?><s:Envelope xmlns:s=\"http://schemas.xmlsoap.org/soap/envelope/\"><s:Body><s:Fault>" +
        "<faultcode>s:Client</faultcode><faultstring>UPnPError</faultstring><detail><UPnPError xmlns=\"urn:schemas-upnp-org:control-1-0\">" +
        $"<errorCode>{codigo}</errorCode><errorDescription>{descripcion}</errorDescription></UPnPError></detail></s:Fault></s:Body></s:Envelope>";

    public void Dispose()
    {
        _ssdp.Close();
        _http.Close();
    }
}
