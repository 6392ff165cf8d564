namespace FileExplorerDesktop;

/// <summary>
/// La ventana del explorador: la barra lateral, la carpeta abierta (de este equipo o de otro),
/// las transferencias y el registro, con los menús de compartir, de equipos y de colores.
/// </summary>
public sealed class VentanaPrincipal : Form
{
    private readonly ShareController _compartir;
    private readonly TransferQueue _cola = new();
    private readonly FolderTree _arbol = new();
    private readonly ListView _lista = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
    private readonly ListView _transferencias = new() { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, HideSelection = false };
    private readonly Label _donde = new() { Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.MiddleLeft, Padding = new Padding(6, 0, 0, 0) };
    private readonly TextBox _log = new() { Dock = DockStyle.Bottom, Height = 110, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
    private readonly ToolStripStatusLabel _estado = new();
    private readonly ToolStripMenuItem _visible = new("Visible al abrir");
    private readonly ToolStripMenuItem _porInternet = new("También por internet");
    private readonly ToolStripButton[] _soloEnEquipos;
    private readonly System.Windows.Forms.Timer _pedidos = new() { Interval = 1000 };
    private bool _preguntando;
    private bool _colaOcupada;

    /// <summary>Dónde se está mirando: <c>null</c> es este equipo.</summary>
    private RemoteClient? _equipo;
    private string _ruta = "";

    /// <summary>Un cliente por equipo conectado, para que la cola y el portapapeles hablen del mismo.</summary>
    private readonly Dictionary<string, RemoteClient> _equipos = new(StringComparer.OrdinalIgnoreCase);

    private (RemoteClient? Equipo, List<RemoteEntry> Entradas, bool Cortar)? _portapapeles;

    public VentanaPrincipal(ShareController compartir)
    {
        _compartir = compartir;
        Text = "Galroro";
        Font = new Font("Segoe UI", 9F);
        ClientSize = new Size(1000, 680);

        _lista.Columns.Add("Nombre", 320);
        _lista.Columns.Add("Tamaño", 100, HorizontalAlignment.Right);
        _lista.Columns.Add("Modificado", 150);
        _lista.DoubleClick += async (_, _) =>
        {
            if (Seleccion().FirstOrDefault() is { IsDir: true } carpeta) await Ir(_equipo, carpeta.Path);
        };
        _transferencias.Columns.Add("Ruta", 200);
        _transferencias.Columns.Add("Nombre", 220);
        _transferencias.Columns.Add("Estado", 90);
        _transferencias.Columns.Add("Progreso", 150);
        _transferencias.Columns.Add("Error", 260);

        var herramientas = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
        herramientas.Items.Add("Arriba", null, async (_, _) => await Arriba());
        var nueva = new ToolStripButton("Nueva carpeta", null, async (_, _) => await NuevaCarpeta());
        var borrar = new ToolStripButton("Borrar", null, async (_, _) => await Borrar());
        var vista = new ToolStripButton("Vista previa", null, async (_, _) => await VistaPrevia());
        _soloEnEquipos = [nueva, borrar, vista];
        herramientas.Items.AddRange(_soloEnEquipos);
        herramientas.Items.Add(new ToolStripSeparator());
        herramientas.Items.Add("Copiar", null, (_, _) => Guardar(cortar: false));
        herramientas.Items.Add("Cortar", null, (_, _) => Guardar(cortar: true));
        herramientas.Items.Add("Pegar", null, async (_, _) => await Pegar());

        var deLaCola = new ToolStrip { Dock = DockStyle.Top, GripStyle = ToolStripGripStyle.Hidden };
        deLaCola.Items.Add(new ToolStripLabel("Transferencias"));
        deLaCola.Items.Add("Reintentar", null, (_, _) =>
        {
            foreach (ListViewItem i in _transferencias.SelectedItems) _cola.Retry((long)i.Tag);
        });
        deLaCola.Items.Add("Reintentar fallidos", null, (_, _) => _cola.RetryAllFailed());
        deLaCola.Items.Add("Cancelar todo", null, (_, _) => _cola.CancelAll());
        deLaCola.Items.Add("Limpiar terminados", null, (_, _) => _cola.ClearFinished());
        var panelCola = new Panel { Dock = DockStyle.Bottom, Height = 170 };
        panelCola.Controls.Add(_transferencias);
        panelCola.Controls.Add(deLaCola);

        var derecha = new Panel { Dock = DockStyle.Fill };
        derecha.Controls.Add(_lista);
        derecha.Controls.Add(_donde);
        derecha.Controls.Add(herramientas);
        derecha.Controls.Add(panelCola);
        derecha.Controls.Add(_log);

        var menu = new MenuStrip();
        var menuCompartir = new ToolStripMenuItem("Compartir");
        menuCompartir.DropDownItems.Add("Compartir…", null, (_, _) => CompartirBuzon());
        menuCompartir.DropDownItems.Add("Dejar de compartir", null, (_, _) => { _compartir.Stop(); Refrescar(); });
        _visible.Click += (_, _) => { _compartir.SetVisibleAlAbrir(!_compartir.VisibleAlAbrir); Refrescar(); };
        _porInternet.Click += (_, _) => { _compartir.CompartirPorInternet(!_compartir.PorInternet); Refrescar(); };
        menuCompartir.DropDownItems.Add(_visible);
        menuCompartir.DropDownItems.Add(_porInternet);
        menuCompartir.DropDownItems.Add("Servidor que nos presenta…", null, (_, _) => ElegirLibreta());
        var menuEquipos = new ToolStripMenuItem("Equipos");
        menuEquipos.DropDownItems.Add("Conectar…", null, async (_, _) => await Conectar());
        menuEquipos.DropDownItems.Add("Autorizados", null, (_, _) => Autorizados());
        menuEquipos.DropDownItems.Add("Nombre de este equipo…", null, (_, _) => NombrarEquipo());
        var menuVer = new ToolStripMenuItem("Ver");
        foreach (var (texto, tema) in new[] { ("Claro", Tema.Claro), ("Oscuro", Tema.Oscuro), ("Alto contraste", Tema.AltoContraste) })
            menuVer.DropDownItems.Add(texto, null, (_, _) => Marca.Aplicar(tema));
        menu.Items.AddRange([menuCompartir, menuEquipos, menuVer]);

        var barraDeEstado = new StatusStrip();
        barraDeEstado.Items.Add(_estado);

        // El relleno va primero y los bordes después: el último agregado queda más afuera.
        Controls.Add(derecha);
        Controls.Add(_arbol);
        Controls.Add(barraDeEstado);
        Controls.Add(menu);
        MainMenuStrip = menu;

        _arbol.FolderChosen += async ruta => await Ir(null, ruta);
        _arbol.CompartirPedida += CompartirCarpeta;
        _arbol.DejarDeCompartirPedida += ruta => { _compartir.DejarDeCompartir(ruta); Refrescar(); };

        _log.Text = _compartir.LogText;
        _compartir.LogAppended += AlRegistrar;
        _cola.Changed += AlCambiarLaCola;
        Marca.Cambio += AplicarTema;
        _pedidos.Tick += (_, _) => PreguntarPedido();
        _pedidos.Start();
        FormClosed += (_, _) =>
        {
            _pedidos.Stop();
            _compartir.LogAppended -= AlRegistrar;
            _cola.Changed -= AlCambiarLaCola;
            Marca.Cambio -= AplicarTema;
        };

        AplicarTema();
        Refrescar();
        Load += async (_, _) => await Ir(null, Environment.GetFolderPath(Environment.SpecialFolder.UserProfile));
    }

    // ── Lo que se ve ─────────────────────────────────────────────────

    private void AlRegistrar(string linea) => EnLaVentana(() => _log.AppendText(linea + Environment.NewLine));

    private void AlCambiarLaCola() => EnLaVentana(async () =>
    {
        RefrescarTransferencias();
        MostrarDonde();
        // Cuando la cola termina, la carpeta abierta muestra lo que llegó o se fue.
        var termino = _colaOcupada && !_cola.IsBusy;
        _colaOcupada = _cola.IsBusy;
        if (termino) await Ir(_equipo, _ruta);
    });

    /// <summary>Lo que llega de otros hilos se hace en el de la ventana.</summary>
    private void EnLaVentana(Action accion)
    {
        if (IsDisposed || !IsHandleCreated) return;
        try { BeginInvoke(accion); }
        catch (InvalidOperationException) { /* la ventana se está cerrando */ }
    }

    /// <summary>Las casillas del menú y la sección «Compartido» al día con el estado de compartir.</summary>
    private void Refrescar()
    {
        _visible.Checked = _compartir.VisibleAlAbrir;
        _porInternet.Checked = _compartir.PorInternet;
        _arbol.MostrarCompartidas(_compartir.Carpetas);
    }

    private void AplicarTema()
    {
        Vestuario.Vestir(this);
        foreach (var lista in new[] { _lista, _transferencias })
        {
            lista.BackColor = Marca.Fondo;
            lista.ForeColor = Marca.Tinta;
        }
        _log.BackColor = Marca.FondoBarra;
        _log.ForeColor = Marca.TextoSuave;
        _arbol.AplicarTema();
    }

    private void MostrarDonde()
    {
        _donde.Text = _equipo is null ? _ruta : $"{_equipo.Label}{(_equipo.Caido ? " (sin conexión)" : "")}: {_ruta}";
        foreach (var b in _soloEnEquipos) b.Enabled = _equipo is not null;
    }

    private void RefrescarTransferencias()
    {
        _transferencias.BeginUpdate();
        _transferencias.Items.Clear();
        foreach (var j in _cola.Jobs)
        {
            var estado = j.State switch
            {
                TransferQueue.JobState.Waiting => "En espera",
                TransferQueue.JobState.Running => "En curso",
                TransferQueue.JobState.Done => "Listo",
                TransferQueue.JobState.Failed => "Falló",
                _ => "Cancelado",
            };
            _transferencias.Items.Add(new ListViewItem([j.Route, j.Name, estado, $"{Interlocked.Read(ref j.Transferred):N0} de {j.Size:N0}", j.Error ?? ""]) { Tag = j.Id });
        }
        _transferencias.EndUpdate();
    }

    private IEnumerable<RemoteEntry> Seleccion() => _lista.SelectedItems.Cast<ListViewItem>().Select(i => (RemoteEntry)i.Tag);

    private async Task Ir(RemoteClient? equipo, string ruta)
    {
        try
        {
            var entradas = equipo is null ? ListarLocal(ruta) : await equipo.ListAsync(ruta);
            _equipo = equipo;
            _ruta = ruta;
            _lista.BeginUpdate();
            _lista.Items.Clear();
            foreach (var e in entradas)
            {
                _lista.Items.Add(new ListViewItem([e.IsDir ? e.Name + Path.DirectorySeparatorChar : e.Name,
                    e.IsDir ? "" : $"{e.Size:N0}", e.Modified > 0 ? e.ModifiedLocal.ToString("g") : ""]) { Tag = e });
            }
            _lista.EndUpdate();
        }
        catch (Exception e) { await Fallo(equipo, e); }
        MostrarDonde();
    }

    /// <summary>Una carpeta de este equipo con la forma de un listado remoto; las rutas son las locales.</summary>
    private static IReadOnlyList<RemoteEntry> ListarLocal(string ruta)
        => new DirectoryInfo(ruta).EnumerateFileSystemInfos()
            .OrderBy(i => i is not DirectoryInfo).ThenBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase)
            .Select(i => new RemoteEntry(i.Name, i.FullName, i is DirectoryInfo, i is FileInfo f ? f.Length : 0,
                new DateTimeOffset(i.LastWriteTimeUtc).ToUnixTimeMilliseconds(), 0))
            .ToList();

    private static string Unir(RemoteClient? equipo, string carpeta, string nombre)
        => equipo is null ? Path.Combine(carpeta, nombre) : carpeta.TrimEnd('/') + "/" + nombre;

    private async Task Arriba()
    {
        if (_equipo is null)
        {
            if (Directory.GetParent(_ruta) is { } padre) await Ir(null, padre.FullName);
            return;
        }
        var sinBarra = _ruta.TrimEnd('/');
        var barra = sinBarra.LastIndexOf('/');
        await Ir(_equipo, barra <= 0 ? "/" : sinBarra.Substring(0, barra));
    }

    /// <summary>Un enlace revocado se puede volver a pedir; lo demás se cuenta como vino.</summary>
    private async Task Fallo(RemoteClient? equipo, Exception e)
    {
        if (equipo is not null && e is RemoteClient.RevokedException)
        {
            if (MessageBox.Show(this, $"El enlace con {equipo.Label} se perdió: ya no autoriza este acceso.\n¿Pedirle acceso de nuevo?",
                    "Galroro", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.Yes && await Vincular(equipo))
                await Ir(equipo, "/");
            return;
        }
        Avisar(e.Message);
    }

    private void Avisar(string texto) => MessageBox.Show(this, texto, "Galroro", MessageBoxButtons.OK, MessageBoxIcon.Information);

    // ── Otros equipos ────────────────────────────────────────────────

    private async Task Conectar()
    {
        var texto = Preguntar("Conectar", "El equipo, como host:puerto (sin puerto, el 8080):", "", null, out _);
        if (string.IsNullOrWhiteSpace(texto)) return;
        var host = texto!.Trim();
        var puerto = 8080;
        var dos = host.LastIndexOf(':');
        if (dos > 0 && int.TryParse(host.Substring(dos + 1), out var p)) { puerto = p; host = host.Substring(0, dos); }

        var clave = $"{host}:{puerto}";
        _estado.Text = $"Buscando {clave}…";
        var info = await RemoteClient.ProbeAsync(host, puerto);
        _estado.Text = "";
        if (info is null) { Avisar($"No se puede llegar a {clave}."); return; }
        if (!_equipos.TryGetValue(clave, out var equipo))
            _equipos[clave] = equipo = new RemoteClient(host, puerto, info.Name);
        if (!equipo.HasToken && !await Vincular(equipo)) return;
        await Ir(equipo, "/");
    }

    private async Task<bool> Vincular(RemoteClient equipo)
    {
        var resultado = await equipo.PairAsync(() => _estado.Text = $"Esperando que acepten en {equipo.Label}…");
        _estado.Text = "";
        var porque = resultado switch
        {
            PairOutcome.Granted => null,
            PairOutcome.Busy => $"{equipo.Label} tiene demasiados pedidos esperando: probá más tarde.",
            PairOutcome.Denied => $"{equipo.Label} no aceptó el pedido.",
            PairOutcome.TimedOut => $"Nadie contestó el pedido en {equipo.Label} a tiempo.",
            PairOutcome.Unreachable => $"No se puede llegar a {equipo.Label}.",
            PairOutcome.Ringing => $"Sonó el timbre en {equipo.Label} y nadie atendió.",
            _ => $"{equipo.Label} cortó el acceso. Siguen vinculados: su dueño lo puede volver a habilitar.",
        };
        if (porque is not null) Avisar(porque);
        return porque is null;
    }

    private async Task NuevaCarpeta()
    {
        if (_equipo is not { } equipo) return;
        var nombre = Preguntar("Nueva carpeta", "Nombre:", "Nueva carpeta", null, out _);
        if (string.IsNullOrWhiteSpace(nombre)) return;
        try
        {
            if (!await equipo.MkdirAsync(Unir(equipo, _ruta, nombre!.Trim()))) Avisar($"Ya existe «{nombre.Trim()}».");
        }
        catch (Exception e) { await Fallo(equipo, e); return; }
        await Ir(equipo, _ruta);
    }

    private async Task Borrar()
    {
        if (_equipo is not { } equipo) return;
        var cuales = Seleccion().ToList();
        if (cuales.Count == 0 || MessageBox.Show(this, $"¿Borrar {cuales.Count} elemento(s) en {equipo.Label}?", "Galroro",
                MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try
        {
            foreach (var e in cuales) await equipo.DeleteAsync(e.Path);
        }
        catch (Exception e) { await Fallo(equipo, e); }
        await Ir(equipo, _ruta);
    }

    private async Task VistaPrevia()
    {
        if (_equipo is not { } equipo || Seleccion().FirstOrDefault() is not { IsDir: false } archivo) return;
        var bytes = await equipo.VistaAsync(archivo.Path, GalroroAuth.VistaMaxima);
        if (bytes is null) { Avisar("sin vista previa"); return; }
        var imagen = Image.FromStream(new MemoryStream(bytes));
        var ventana = new Form { Text = archivo.Name, ClientSize = imagen.Size, StartPosition = FormStartPosition.CenterParent };
        Vestuario.Vestir(ventana);
        // De fondo y no en un PictureBox: en Mono el PictureBox de una ventana nueva a veces no se pinta.
        ventana.BackgroundImage = imagen;
        ventana.BackgroundImageLayout = ImageLayout.Zoom;
        ventana.Show(this);
    }

    // ── Transferencias ───────────────────────────────────────────────

    private void Guardar(bool cortar)
    {
        var cuales = Seleccion().ToList();
        if (cuales.Count > 0) _portapapeles = (_equipo, cuales, cortar);
    }

    /// <summary>Lo copiado o cortado pasa a la carpeta abierta: un job por archivo, por la misma cola.</summary>
    private async Task Pegar()
    {
        if (_portapapeles is not { } p) return;
        var jobs = new List<TransferQueue.Job>();
        var movidas = new List<TransferQueue.Folder>();
        try { await Juntar(p.Equipo, p.Entradas, _equipo, _ruta, p.Cortar, jobs, movidas); }
        catch (Exception e) { await Fallo(_equipo, e); return; }
        _cola.Enqueue(jobs, movidas);
        if (p.Cortar) _portapapeles = null;
    }

    /// <summary>
    /// Arma los jobs de <paramref name="entradas"/> hacia <paramref name="carpeta"/>: cada carpeta se
    /// crea antes en el destino y se recorre; en otro equipo, un nombre ocupado pasa al primero libre.
    /// </summary>
    private static async Task Juntar(RemoteClient? origen, IEnumerable<RemoteEntry> entradas, RemoteClient? destino, string carpeta,
        bool cortar, List<TransferQueue.Job> jobs, List<TransferQueue.Folder> movidas)
    {
        var ocupados = destino is null ? null : (await destino.ListAsync(carpeta)).Select(e => e.Name).ToList();
        foreach (var e in entradas)
        {
            if (e.IsDir)
            {
                var nueva = Unir(destino, carpeta, e.Name);
                if (destino is null) Directory.CreateDirectory(nueva);
                else await destino.MkdirAsync(nueva);
                if (cortar) movidas.Add(new TransferQueue.Folder(origen, e.Path));
                var hijos = origen is null ? ListarLocal(e.Path) : await origen.ListAsync(e.Path);
                await Juntar(origen, hijos, destino, nueva, cortar, jobs, []);
                continue;
            }
            string? libre = null;
            if (ocupados is not null)
            {
                libre = TransferQueue.NextFreeName(ocupados, e.Name);
                ocupados.Add(libre);
            }
            jobs.Add(new TransferQueue.Job
            {
                Name = e.Name, Source = origen, Target = destino, SourcePath = e.Path, TargetDir = carpeta,
                Size = e.Size, DeleteSourceOnSuccess = cortar, DestName = libre,
            });
        }
    }

    // ── Compartir ────────────────────────────────────────────────────

    private void CompartirBuzon()
    {
        using var elegir = new FolderBrowserDialog { Description = "La carpeta del buzón", SelectedPath = _compartir.Buzon };
        if (elegir.ShowDialog(this) != DialogResult.OK) return;
        if (_compartir.Start(elegir.SelectedPath, _compartir.Port) is { } error) Avisar(error);
        Refrescar();
    }

    private void CompartirCarpeta(string ruta)
    {
        var nombre = Preguntar("Compartir esta carpeta", "El nombre con que la ven los demás:", Path.GetFileName(ruta.TrimEnd(Path.DirectorySeparatorChar)),
            "Sólo lectura", out var soloLectura);
        if (nombre is null) return;
        if (_compartir.Compartir(ruta, nombre, soloLectura) is null)
            Avisar("No se pudo compartir: ya se comparte, es el buzón o no existe.");
        Refrescar();
    }

    private void ElegirLibreta()
    {
        using var dialogo = new SenalDialog(GalroroInternet.LibretaBase);
        if (dialogo.ShowDialog(this) != DialogResult.OK) return;
        AppConfig.Update(c => c.SenalBase = dialogo.Elegida);
        if (GalroroInternet.LibretaVieneDelEntorno)
            Avisar("Quedó guardada, pero mientras esté puesta la variable GALRORO_LIBRETA manda ella.");
        else
            GalroroInternet.LibretaBase = dialogo.Elegida;
    }

    // ── Quién entra a este equipo ────────────────────────────────────

    /// <summary>Cada pedido de acceso que espera se le pregunta al dueño, de a uno.</summary>
    private void PreguntarPedido()
    {
        if (_preguntando || _compartir.NextPendingRequest() is not { } pedido) return;
        _preguntando = true;
        try
        {
            var respuesta = Elegir("Pedido de acceso", $"«{pedido.Name}» ({pedido.Address}) pide entrar a este equipo.",
                "Leer y escribir", "Sólo leer", "Rechazar");
            GalroroAuth.Resolve(pedido.Id, respuesta switch
            {
                "Leer y escribir" => GalroroAuth.LevelWrite,
                "Sólo leer" => GalroroAuth.LevelRead,
                _ => null,
            });
            _compartir.Log($"«{pedido.Name}»: {respuesta ?? "Rechazar"}");
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Avisar($"No se pudo guardar el permiso: {e.Message}"); }
        finally { _preguntando = false; }
    }

    private void Autorizados()
    {
        using var ventana = new Form { Text = "Equipos autorizados", ClientSize = new Size(420, 300), StartPosition = FormStartPosition.CenterParent };
        var lista = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true };
        lista.Columns.Add("Equipo", 260);
        lista.Columns.Add("Acceso", 120);
        void Llenar()
        {
            lista.Items.Clear();
            foreach (var g in _compartir.AuthorisedDevices())
                lista.Items.Add(new ListViewItem([g.Name, g.CanWrite ? "leer y escribir" : "sólo leer"]) { Tag = g.Id });
        }
        var revocar = new Button { Text = "Revocar", Dock = DockStyle.Bottom };
        revocar.Click += (_, _) =>
        {
            try { foreach (ListViewItem i in lista.SelectedItems) GalroroAuth.Revoke((string)i.Tag); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { Avisar($"No se pudo revocar: {e.Message}"); }
            Llenar();
        };
        var cerrar = new Button { Text = "Cerrar", Dock = DockStyle.Bottom, DialogResult = DialogResult.Cancel };
        ventana.CancelButton = cerrar;
        ventana.Controls.Add(lista);
        ventana.Controls.Add(revocar);
        ventana.Controls.Add(cerrar);
        Llenar();
        Vestuario.Vestir(ventana);
        ventana.ShowDialog(this);
    }

    private void NombrarEquipo()
    {
        var nombre = Preguntar("Nombre de este equipo", $"Así lo ven los demás (en blanco, «{GalroroAuth.SystemDeviceName}»):", GalroroAuth.DeviceName, null, out _);
        if (nombre is not null) GalroroAuth.SetCustomDeviceName(nombre);
    }

    // ── Diálogos ─────────────────────────────────────────────────────

    /// <summary>Un texto, y una casilla si <paramref name="casilla"/> la nombra; <c>null</c> si se canceló.</summary>
    private string? Preguntar(string titulo, string texto, string valor, string? casilla, out bool marcada)
    {
        using var ventana = NuevoDialogo(titulo, texto);
        var campo = new TextBox { Text = valor, Width = 360 };
        var marca = new CheckBox { Text = casilla, AutoSize = true, Visible = casilla is not null };
        var flujo = (FlowLayoutPanel)ventana.Controls[0];
        flujo.Controls.AddRange([campo, marca]);
        var aceptar = new Button { Text = "Aceptar", DialogResult = DialogResult.OK };
        var cancelar = new Button { Text = "Cancelar", DialogResult = DialogResult.Cancel };
        flujo.Controls.AddRange([aceptar, cancelar]);
        ventana.AcceptButton = aceptar;
        ventana.CancelButton = cancelar;
        var ok = ventana.ShowDialog(this) == DialogResult.OK;
        marcada = marca.Checked;
        return ok ? campo.Text : null;
    }

    /// <summary>El texto del botón elegido; <c>null</c> si se cerró sin elegir.</summary>
    private string? Elegir(string titulo, string texto, params string[] botones)
    {
        using var ventana = NuevoDialogo(titulo, texto);
        string? elegido = null;
        foreach (var b in botones)
        {
            var boton = new Button { Text = b, AutoSize = true };
            boton.Click += (_, _) => { elegido = b; ventana.Close(); };
            ventana.Controls[0].Controls.Add(boton);
        }
        ventana.ShowDialog(this);
        return elegido;
    }

    private static Form NuevoDialogo(string titulo, string texto)
    {
        var ventana = new Form
        {
            Text = titulo, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink, FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent, MinimizeBox = false, MaximizeBox = false,
        };
        var flujo = new FlowLayoutPanel { AutoSize = true, Padding = new Padding(12), MaximumSize = new Size(420, 0) };
        flujo.Controls.Add(new Label { Text = texto, AutoSize = true, MaximumSize = new Size(390, 0) });
        flujo.SetFlowBreak(flujo.Controls[0], true);
        ventana.Controls.Add(flujo);
        Vestuario.Vestir(ventana);
        return ventana;
    }
}
