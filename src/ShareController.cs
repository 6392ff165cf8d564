using System.Text;

namespace FileExplorerDesktop;

/// <summary>
/// El estado de compartir: un servidor HTTP + el buzón, persistido. Independiente de la ventana
/// para que la bandeja del sistema también pueda usarlo.
/// </summary>
public sealed class ShareController
{
    private readonly StringBuilder _log = new();
    private FileHttpServer? _server;               // ¿está encendido?
    private DiscoveryResponder? _responder;
    public bool PorInternet { get; private set; }  // ¿también entrándole por internet?

    /// <summary>La punta del túnel; <c>null</c> si no se comparte por internet.</summary>
    private GalroroInternet.TambienPorInternet? _internet;

    /// <summary>
    /// ¿Está compartiendo? Lo dice el servidor encendido.
    /// </summary>
    public bool IsRunning => _server is not null;

    public string Buzon { get; private set; } = "";

    /// <summary>Las carpetas que este equipo le presta a la red, sin el buzón.</summary>
    public IReadOnlyList<CarpetaCompartida> Compartidas => _compartidas;

    /// <summary>El buzón primero, después las que haya.</summary>
    public IReadOnlyList<CarpetaCompartida> Carpetas => _carpetas;

    private List<CarpetaCompartida> _compartidas = [];
    /// <summary>
    /// Volatile because the server's delegate reads this list from other threads; the list is
    /// always replaced whole, never changed in place.
    /// </summary>
    private volatile IReadOnlyList<CarpetaCompartida> _carpetas = Array.Empty<CarpetaCompartida>();

    // Persistentes: qué puerto quiere el usuario y si este equipo debe quedarse visible al abrir.
    public int Port { get; private set; } = 8080;
    public bool VisibleAlAbrir { get; private set; } = true;

    /// <summary>Por qué no se pudo quedar visible al abrir; "" si lo está o nadie se lo pidió.</summary>
    public string ErrorAlAbrir { get; private set; } = "";

    public event Action<string>? LogAppended;

    public ShareController()
    {
        var cfg = AppConfig.Load();
        Buzon = cfg.BuzonResuelto;
        _compartidas = new(cfg.Compartidas);
        Rearmar();
        VisibleAlAbrir = cfg.AutoShare;
        // An unparsable or out-of-range port keeps 8080.
        if (int.TryParse(cfg.Port, out var port) && port is > 0 and < 65536) Port = port;
    }

    /// <summary>Deja guardado si este equipo debe quedarse visible cada vez que se abra.</summary>
    public void SetVisibleAlAbrir(bool visible)
    {
        if (visible == VisibleAlAbrir) return;
        VisibleAlAbrir = visible;
        AppConfig.Update(c => c.AutoShare = visible);
    }

    /// <summary>Si esta máquina está marcada para compartir siempre, enciéndelo al abrir sin preguntar.</summary>
    public void QuedarVisible()
    {
        if (!VisibleAlAbrir || IsRunning) return;
        var error = Start(Buzon, Port);
        ErrorAlAbrir = error ?? "";
        if (error is not null) Log("No se pudo quedar visible en la red: " + error);
    }

    public void Log(string message)
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";
        lock (_log) _log.AppendLine(line);
        LogAppended?.Invoke(line);
    }

    public string LogText { get { lock (_log) return _log.ToString(); } }

    /// <summary>
    /// Enciende el servidor y recuerda la carpeta y el puerto. Si ya está compartiendo, antes lo apaga.
    /// </summary>
    public string? Start(string buzon, int port) => Arrancar(buzon, port, recordar: true);

    /// <summary>
    /// Comparte una carpeta desde la línea de comandos, sin tocar la configuración.
    /// </summary>
    public string? StartPorArgumentos(string carpeta, int port)
    {
        // Clears the list rebuilt from config without saving, so the command line never overwrites
        // the stored folders.
        _compartidas = [];             // la orden dice qué se comparte, no se suma a lo rehidratado
        return Arrancar(carpeta, port, recordar: false);
    }

    private string? Arrancar(string buzon, int port, bool recordar)
    {
        // Restarting releases the port and discovery before the new server tries to bind the same
        // ones.
        if (IsRunning) Stop();
        if (!Directory.Exists(buzon))
        {
            // La ruta por defecto apunta a "Galroro" junto al .exe y, en un equipo sin buzón propio,
            // esa misma instalación es la que lo trae: se crea en vez de rechazarse para siempre.
            if (!AppConfig.EsLaCarpetaPropia(buzon)) return "La carpeta del buzón no existe";
            try { Directory.CreateDirectory(buzon); }
            catch (Exception e) { return "No se pudo crear la carpeta Galroro: " + e.Message; }
        }
        // Stored as a full path so later same-path checks against other folders compare like with
        // like.
        Buzon = Path.GetFullPath(buzon);
        Port = port;
        Rearmar();
        GalroroAuth.Load();            // la política trae equipos autorizados de antes del reinicio y ya puede recordarse a sí misma
        try
        {
            // El servidor lee la lista viva: compartir o dejar de compartir una carpeta no obliga a reiniciarlo.
            _server = new FileHttpServer(() => _carpetas, port, Log);
            _server.Start();
        }
        catch (Exception e)
        {
            // Cleared so IsRunning stays false after a failed bind.
            _server = null;
            return $"No se pudo abrir el puerto {port}: {e.Message}";
        }
        ErrorAlAbrir = "";
        // Assumes Raiz puts the mailbox first; a failure here only loses discovery and sharing
        // keeps going.
        try { _responder = new DiscoveryResponder(port, _carpetas[0].Nombre, Log); _responder.Start(); }
        catch (Exception e) { Log("Descubrimiento no disponible: " + e.Message); _responder = null; }
        Log("Compartiendo el buzón: " + Buzon);
        foreach (var c in _carpetas.Skip(1))
            Log($"Compartiendo «{c.Nombre}»{(c.SoloLectura ? " (sólo lectura)" : "")}: {c.Ruta}");
        Log("Escuchando consultas de descubrimiento (UDP 8766)…");

        if (recordar)
        {
            AppConfig.Update(cfg =>
            {
                // La carpeta propia del equipo no se recuerda: de lo contrario, a la primera pasada
                // volvería una ruta absoluta y el programa dejaría de tener carpeta junto a sí.
                cfg.Buzon = AppConfig.EsLaCarpetaPropia(Buzon) ? "" : Buzon;
                cfg.Port = port.ToString();
            });
        }
        return null;
    }

    /// <summary>
    /// Empieza a prestar una carpeta: la compara por su ruta, que es la clave, y rearma la lista.
    /// Devuelve el nombre con que se comparte, o <c>null</c> si no se pudo.
    /// </summary>
    public string? Compartir(string ruta, string nombre, bool soloLectura)
    {
        if (!Directory.Exists(ruta)) return null;
        // El buzón ya presta esa carpeta: abrirla como otro recurso partiría en dos el mismo
        // contenido, y la web mostraría repetido lo que en realidad hay una vez.
        if (FileExplorerDesktop.Compartidas.MismaRuta(ruta, Buzon)) return null;
        if (_compartidas.Exists(c => FileExplorerDesktop.Compartidas.MismaRuta(c.Ruta, ruta))) return null;
        // A fresh list is built and assigned rather than added in place, so readers of the old
        // list never see it change mid-enumeration.
        var lista = new List<CarpetaCompartida>(_compartidas) { new(CarpetaCompartida.NombreLimpio(nombre, ruta), Path.GetFullPath(ruta), soloLectura) };
        _compartidas = lista;
        Rearmar();
        AppConfig.Update(c => c.Compartidas = new List<CarpetaCompartida>(lista));
        // The new folder is taken from the end of the rebuilt list, where Raiz is expected to
        // place it after the mailbox, to report its final name.
        var nueva = _carpetas[^1];
        Log($"Compartiendo «{nueva.Nombre}»{(soloLectura ? " (sólo lectura)" : "")}: {nueva.Ruta}");
        return nueva.Nombre;
    }

    /// <summary>Deja de prestar una carpeta; la carpeta queda en disco.</summary>
    public bool DejarDeCompartir(string ruta)
    {
        var i = _compartidas.FindIndex(c => FileExplorerDesktop.Compartidas.MismaRuta(c.Ruta, ruta));
        if (i < 0) return false;
        var lista = new List<CarpetaCompartida>(_compartidas);
        var sale = lista[i];
        lista.RemoveAt(i);
        _compartidas = lista;
        Rearmar();
        AppConfig.Update(c => c.Compartidas = new List<CarpetaCompartida>(lista));
        Log($"Ya no se comparte «{sale.Nombre}»: {sale.Ruta}");
        return true;
    }

    public bool EstaCompartida(string ruta) => _carpetas.Any(c => FileExplorerDesktop.Compartidas.MismaRuta(c.Ruta, ruta));

    private void Rearmar() => _carpetas = FileExplorerDesktop.Compartidas.Raiz(Buzon, _compartidas);

    /// <summary>
    /// Publica este servidor también por internet, pidiéndole al router el mismo puerto.
    /// </summary>
    public void CompartirPorInternet(bool encender)
    {
        // Repeating the same state does nothing, so Stop can call this safely.
        if (encender == PorInternet) return;
        if (encender)
        {
            if (!IsRunning) { Log("Primero hay que compartir una carpeta."); return; }
            // el túnel oye en el mismo puerto que el servidor
            _internet = new(Port, Log);
            _internet.Arrancar();
            PorInternet = true;
            Log($"También por internet: pidiéndole el puerto {Port} al router…");
            Log("Mi huella: " + TlsIdentity.Fingerprint());
        }
        else
        {
            _internet?.Parar();
            _internet = null;
            PorInternet = false;
        }
    }

    public void Stop()
    {
        // Taken before teardown so "Servidor detenido." is logged only when something was actually
        // running.
        var era = _server is not null || _responder is not null;
        // The tunnel is closed first because it listens on the server's port.
        if (PorInternet) CompartirPorInternet(false);
        _responder?.Stop();
        _responder = null;
        _server?.Stop();
        _server = null;
        GalroroAuth.ClearPending();    // parar el servidor libera lo que falte por decidir
        if (era) Log("Servidor detenido.");
    }

    /// <summary>
    /// Pendiente de autorización que reclama revisión, o <c>null</c> si no hay o el servidor está apagado.
    /// </summary>
    public GalroroAuth.Request? NextPendingRequest()
        => IsRunning ? GalroroAuth.NextPending() : null;

    /// <summary>Aparatos autorizados en este servidor ahora mismo.</summary>
    public IReadOnlyList<GalroroAuth.Grant> AuthorisedDevices()
        => GalroroAuth.All();
}
