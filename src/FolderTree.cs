using System.IO;

namespace FileExplorerDesktop;

public sealed class FolderTree : UserControl
{
    // Marca los nodos que no son carpeta sino encabezados de sección. El árbol
    // los dibuja en pequeñito y no deja elegirlos.
    private static readonly object Seccion = new();

    private readonly ArbolSinParpadeo _tree;

    private readonly Panel _filete;
    private TreeNode _seccionCompartido;

    private IReadOnlyList<CarpetaCompartida> _compartidas = Array.Empty<CarpetaCompartida>();

    private const int Sangria = 14;
    private const int AltoDeFila = 26;

    /// <summary>Se dispara cuando el usuario elige una carpeta del árbol.</summary>
    public event Action<string> FolderChosen;

    /// <summary>La ruta de la carpeta que se quiere compartir, desde el menú o arrastrándola.</summary>
    public event Action<string> CompartirPedida;

    /// <summary>La ruta de la carpeta cuyo recurso quiere retirar.</summary>
    public event Action<string> DejarDeCompartirPedida;

    /// <summary>Pone al día la sección «Compartido».</summary>
    public void MostrarCompartidas(IReadOnlyList<CarpetaCompartida> carpetas)
    {
        // An equal list leaves the tree alone, so a periodic refresh with unchanged shares does
        // not rebuild and collapse what the user opened. The list is copied so later changes by
        // the caller do not alter the comparison.
        if (carpetas.SequenceEqual(_compartidas)) { return; }
        _compartidas = carpetas.ToList();
        Rebuild();
    }

    public FolderTree()
    {
        Dock = DockStyle.Left;
        Width = 220;
        BackColor = Marca.FondoBarra;
        Padding = new Padding(0, 8, 0, 0);
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        DoubleBuffered = true;

        _tree = new ArbolSinParpadeo
        {
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            BackColor = Marca.FondoBarra,
            ForeColor = Marca.Tinta,
            ShowLines = false,
            ShowPlusMinus = true,
            ShowRootLines = true,
            HideSelection = false,
            FullRowSelect = true,
            ItemHeight = AltoDeFila,
            Indent = Sangria,
            DrawMode = TreeViewDrawMode.OwnerDrawAll,
        };

        _tree.DrawNode += DibujarNodo;
        _tree.BeforeExpand += (_, e) => Poblar(e.Node);
        // Headings cannot be selected or collapsed, so each section always stays open.
        _tree.BeforeSelect += (_, e) => { if (EsSeccion(e.Node)) { e.Cancel = true; } };
        _tree.BeforeCollapse += (_, e) => { if (EsSeccion(e.Node)) { e.Cancel = true; } };

        // El clic derecho abre el menú del nodo; el izquierdo abre la carpeta.
        _tree.NodeMouseClick += (_, e) =>
        {
            // Clicks on headings are ignored, so they have no menu and never raise FolderChosen.
            if (EsSeccion(e.Node)) { return; }
            _tree.SelectedNode = e.Node;
            if (e.Button == MouseButtons.Right)
            {
                var menu = MenuDe(e.Node);
                // Se suelta al cerrarse, después del clic en su opción, para no juntar menús.
                menu.Closed += (_, _) => BeginInvoke(new Action(menu.Dispose));
                menu.Show(_tree, e.Location);
                return;
            }
            // Only nodes holding an Entrada have a path; the empty placeholder is never drawn, so
            // it cannot be clicked.
            if (e.Node.Tag is Entrada entrada) { FolderChosen?.Invoke(entrada.Ruta); }
        };

        // Soltar una carpeta sobre «Compartido» es otra forma de pedir que se
        // comparta.
        _tree.AllowDrop = Thread.CurrentThread.GetApartmentState() == ApartmentState.STA;
        _tree.DragEnter += (_, e) => e.Effect = EfectoDeSoltar(e);
        _tree.DragOver += (_, e) => e.Effect = EfectoDeSoltar(e);
        _tree.DragDrop += (_, e) =>
        {
            var origen = CarpetaArrastrada(e);
            // The target is rechecked on drop because DragOver only sets the cursor effect; a drop
            // elsewhere, or of something that is not one folder, raises nothing.
            if (origen is not null && EsCompartido(NodoBajo(e)))
            {
                CompartirPedida?.Invoke(origen);
            }
        };

        Controls.Add(_tree);

        _filete = new Panel { Dock = DockStyle.Right, Width = 1, BackColor = Marca.Linea };
        Controls.Add(_filete);

        Rebuild();
    }

    private static bool EsSeccion(TreeNode nodo) => nodo is not null && ReferenceEquals(nodo.Tag, Seccion);

    private ContextMenuStrip MenuDe(TreeNode nodo)
    {
        var menu = new ContextMenuStrip();
        if (nodo.Tag is not Entrada entrada) { return menu; }
        // Checking the parent as well keeps the unshare item only under «Compartido»; the same
        // folder reached through Favoritos or Ubicaciones offers sharing instead.
        if (entrada.Compartida is { } compartida && ReferenceEquals(nodo.Parent, _seccionCompartido))
        {
            // The first shared folder is the one labelled buzón in Rebuild, so both places must
            // keep using index 0 for it.
            if (_compartidas.Count > 0 && ReferenceEquals(compartida, _compartidas[0]))
            {
                // el buzón no se deja de compartir: sólo se cambia de sitio.
                menu.Items.Add(new ToolStripMenuItem("Es el buzón: se cambia desde Compartir…") { Enabled = false });
            }
            else
            {
                menu.Items.Add("Dejar de compartir", null, (_, _) => DejarDeCompartirPedida?.Invoke(entrada.Ruta));
            }
        }
        else
        {
            menu.Items.Add("Compartir esta carpeta…", null, (_, _) => CompartirPedida?.Invoke(entrada.Ruta));
        }
        Vestuario.Vestir(menu);
        return menu;
    }

    private TreeNode NodoBajo(DragEventArgs e)
        => _tree.GetNodeAt(_tree.PointToClient(new Point(e.X, e.Y)));

    /// <summary>
    /// Walks up through the parents, so dropping on a subfolder anywhere inside a shared entry
    /// still counts as dropping on the section. When the section does not exist the field is null
    /// and this is always false.
    /// </summary>
    private bool EsCompartido(TreeNode nodo)
    {
        for (var n = nodo; n is not null; n = n.Parent)
        {
            if (ReferenceEquals(n, _seccionCompartido)) { return true; }
        }
        return false;
    }

    private static string CarpetaArrastrada(DragEventArgs e)
    {
        // Only a single dragged path that exists as a directory counts; files, several items or
        // other data formats give null, which makes the drop show no effect and be ignored.
        if (e.Data?.GetData(DataFormats.FileDrop) is not string[] { Length: 1 } rutas
            || !Directory.Exists(rutas[0]))
        {
            return null;
        }
        return rutas[0];
    }

    private DragDropEffects EfectoDeSoltar(DragEventArgs e)
        => CarpetaArrastrada(e) is not null && EsCompartido(NodoBajo(e)) ? DragDropEffects.Link : DragDropEffects.None;

    /// <summary>Repinta la barra lateral con los colores del tema, ya cargado.</summary>
    public void AplicarTema()
    {
        BackColor = Marca.FondoBarra;
        _tree.BackColor = Marca.FondoBarra;
        _tree.ForeColor = Marca.Tinta;
        _filete.BackColor = Marca.Linea;
        Invalidate(true);
    }

    /// <summary>Rehace el árbol desde cero: favoritos, compartidas y unidades. Barato y suficiente.</summary>
    public void Rebuild()
    {
        _tree.BeginUpdate();
        _tree.Nodes.Clear();

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var favoritos = new[]
        {
            ("Escritorio",  Environment.GetFolderPath(Environment.SpecialFolder.Desktop),     Iconos.Simbolo.Escritorio),
            ("Documentos",  Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), Iconos.Simbolo.Documentos),
            ("Descargas",   Path.Combine(home, "Downloads"),                                   Iconos.Simbolo.Descargas),
            ("Imágenes",    Environment.GetFolderPath(Environment.SpecialFolder.MyPictures),  Iconos.Simbolo.Imagenes),
            ("Música",      Environment.GetFolderPath(Environment.SpecialFolder.MyMusic),     Iconos.Simbolo.Musica),
            ("Videos",      Environment.GetFolderPath(Environment.SpecialFolder.MyVideos),    Iconos.Simbolo.Videos),
            ("Casa",        home,                                                              Iconos.Simbolo.Casa),
        };

        var nodosFavoritos = new TreeNode("Favoritos") { Tag = Seccion };
        foreach (var (nombre, ruta, glifo) in favoritos)
        {
            if (!Directory.Exists(ruta)) { continue; }
            var n = new TreeNode(nombre) { Tag = new Entrada(ruta, glifo) };
            n.Nodes.Add(new TreeNode()); // dummy para poder expandir sin recorrer el disco al arrancar
            nodosFavoritos.Nodes.Add(n);
        }

        var nodosUnidades = new TreeNode("Ubicaciones") { Tag = Seccion };
        foreach (var d in Unidades())
        {
            var n = new TreeNode(EtiquetaDeUnidad(d)) { Tag = new Entrada(d.RootDirectory.FullName, Iconos.Simbolo.Unidad) };
            n.Nodes.Add(new TreeNode());
            nodosUnidades.Nodes.Add(n);
        }

        _tree.Nodes.Add(nodosFavoritos);

        // La sección sólo existe si hay algo que mostrar.
        _seccionCompartido = null;
        if (_compartidas.Count > 0)
        {
            var nodosCompartidos = new TreeNode("Compartido") { Tag = Seccion };
            for (var i = 0; i < _compartidas.Count; i++)
            {
                var c = _compartidas[i];
                var sufijo = i == 0 ? " · buzón" : "";
                if (c.SoloLectura) { sufijo += " · sólo lectura"; }
                var n = new TreeNode(c.Nombre + sufijo) { Tag = new Entrada(c.Ruta, Iconos.Simbolo.Compartida, c) };
                // A share whose folder no longer exists gets no placeholder, so it shows no
                // chevron and cannot be expanded.
                if (Directory.Exists(c.Ruta)) { n.Nodes.Add(new TreeNode()); }
                nodosCompartidos.Nodes.Add(n);
            }
            _tree.Nodes.Add(nodosCompartidos);
            nodosCompartidos.Expand();
            _seccionCompartido = nodosCompartidos;
        }

        _tree.Nodes.Add(nodosUnidades);

        nodosFavoritos.Expand();
        nodosUnidades.Expand();
        _tree.EndUpdate();
    }

    private static string EtiquetaDeUnidad(DriveInfo d)
    {
        var letra = d.Name.TrimEnd('\\');
        try
        {
            // Reading the label can throw on some volumes; then only the letter is shown, as for a
            // blank label.
            var label = d.VolumeLabel;
            return string.IsNullOrWhiteSpace(label) ? letra : $"{label} ({letra})";
        }
        catch { return letra; }
    }

    private static IEnumerable<DriveInfo> Unidades()
    {
        DriveInfo[] all;
        // Drive errors must not stop the sidebar: a failing enumeration gives no drives, and a
        // drive whose IsReady throws is treated as not ready.
        try { all = DriveInfo.GetDrives(); }
        catch { yield break; }

        foreach (var d in all)
        {
            bool ready;
            try { ready = d.IsReady; }
            catch { ready = false; }
            if (ready) { yield return d; }
        }
    }

    private static void Poblar(TreeNode nodo)
    {
        if (EsSeccion(nodo)) { return; }
        // A node is still unloaded only while its sole child is the empty-text placeholder; any
        // other shape means it was already populated, so expanding again keeps the existing
        // children.
        if (nodo.Nodes.Count != 1 || nodo.Nodes[0].Text.Length != 0) { return; }
        nodo.Nodes.Clear();
        if (nodo.Tag is not Entrada entrada) { return; }

        string[] dirs;
        // An unreadable folder ends up with no children at all, and the placeholder is already
        // gone, so its chevron disappears instead of retrying.
        try { dirs = Directory.GetDirectories(entrada.Ruta); }
        catch { return; }

        foreach (var dir in dirs.OrderBy(Path.GetFileName, StringComparer.CurrentCultureIgnoreCase))
        {
            try
            {
                var attrs = File.GetAttributes(dir);
                // Hidden and system folders are skipped, as is any folder whose attributes cannot
                // be read.
                if (attrs.HasFlag(FileAttributes.Hidden) || attrs.HasFlag(FileAttributes.System)) { continue; }
            }
            catch { continue; }

            var hijo = new TreeNode(Path.GetFileName(dir)) { Tag = new Entrada(dir, Iconos.Simbolo.Carpeta) };
            hijo.Nodes.Add(new TreeNode());
            nodo.Nodes.Add(hijo);
        }
    }

    private void DibujarNodo(object sender, DrawTreeNodeEventArgs e)
    {
        var g = e.Graphics;
        // The row is painted across the full client width rather than the node bounds, so the
        // owner drawing covers the whole line.
        var full = new Rectangle(0, e.Bounds.Top, _tree.ClientSize.Width, e.Bounds.Height);
        g.FillRectangle(Trazo.Pincel(Marca.FondoBarra), full);
        // Placeholder children have empty text; painting only the background keeps them invisible
        // if they are ever drawn.
        if (e.Node is null || e.Node.Text.Length == 0) { return; }

        if (EsSeccion(e.Node))
        {
            // como un título de sección: versalita, de color apagado, sin fila ni sangría de carpeta.
            var caja = new Rectangle(full.Left + Sangria, full.Top + 4, full.Width - 20, full.Height - 4);
            TextRenderer.DrawText(g, e.Node.Text.ToUpperInvariant(), Trazo.Fuente(_tree.Font, 7.5f), caja,
                Trazo.Mezcla(Marca.TextoSuave, Marca.FondoBarra, 0.25f),
                TextFormatFlags.Bottom | TextFormatFlags.NoPrefix);
            return;
        }

        int depth = e.Node.Level;
        // Level 1 is a folder directly under a heading, so it starts at x = 8; each deeper level
        // adds 14, for example level 3 starts at 36.
        int x = 8 + (depth - 1) * Sangria;   // el flechón (+/-) cae acá; cada nivel se sangra igual

        var row = new Rectangle(8, full.Top + 2, Math.Max(0, full.Width - 16), full.Height - 4);
        bool selected = (e.State & TreeNodeStates.Selected) != 0;
        if (selected)
        {
            // La pastilla añil (o el tono sin foco, cuando el árbol no tiene el
            // foco) cubre la fila; el fondo lo pinta FondoBarra por detrás.
            Trazo.Pastilla(g, row, 6, _tree.Focused ? Marca.Seleccion : Marca.SeleccionSinFoco);
        }

        // El flechón: más tenue a propósito (casi color de texto secundario), para que no compita con las carpetas
        if (e.Node.Nodes.Count > 0)
        {
            // Apunta a la derecha cuando está cerrado y hacia abajo cuando está abierto.
            var chevron = Iconos.Barra(e.Node.IsExpanded ? Iconos.Simbolo.FlechonAbajo : Iconos.Simbolo.FlechonDerecha, 12,
                Trazo.Con(Marca.TextoSuave, 160));
            g.DrawImage(chevron, x + 2, full.Top + (full.Height - 12) / 2, 12, 12);
        }
        // The chevron space is reserved even when there is no chevron, so icons at the same level
        // stay aligned.
        x += 16;

        var glifo = e.Node.Tag is Entrada entrada ? entrada.Glifo : Iconos.Simbolo.Carpeta;
        var icon = Iconos.Barra(glifo, 16, Marca.Indigo);
        g.DrawImage(icon, x + 2, full.Top + (full.Height - 16) / 2, 16, 16);
        x += 24;

        TextRenderer.DrawText(g, e.Node.Text, _tree.Font,
            new Rectangle(x, full.Top, Math.Max(0, row.Right - x - 6), full.Height),
            Marca.Tinta,
            TextFormatFlags.VerticalCenter | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix);
    }

    // La carpeta puede ser un favorito, una unidad o, ya en la seccion «Compartido»,
    // una carpeta compartida: el icono y la entrada del menu dependen de eso.
    private sealed record Entrada(string Ruta, Iconos.Simbolo Glifo, CarpetaCompartida Compartida = null);
}

internal static class CadenaExtensiones
{
    public static string IfBlank(this string s, string alternativa)
        => string.IsNullOrWhiteSpace(s) ? alternativa : s;
}
