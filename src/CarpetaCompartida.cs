namespace FileExplorerDesktop;

/// <summary>Una carpeta de este equipo prestada a la red con un nombre propio.</summary>
public sealed record CarpetaCompartida(string Nombre, string Ruta, bool SoloLectura)
{
    /// <summary>
    /// El nombre sin espacios de más; en blanco, el de la carpeta. El nombre es un segmento de la
    /// dirección, así que no lleva "/".
    /// </summary>
    public static string NombreLimpio(string nombre, string ruta)
        => (nombre ?? "").Trim().IfBlank(Path.GetFileName(Path.GetFullPath(ruta).TrimEnd(Path.DirectorySeparatorChar)).IfBlank("Carpeta"))
            .Replace('/', '-');
}

/// <summary>La lista que ve la red: el buzón y las carpetas compartidas.</summary>
public static class Compartidas
{
    /// <summary>Misma carpeta aunque cambie la barra final o las mayúsculas.</summary>
    public static bool MismaRuta(string a, string b)
        => string.Equals(Completa(a), Completa(b), StringComparison.OrdinalIgnoreCase);

    private static string Completa(string ruta)
    {
        if (string.IsNullOrWhiteSpace(ruta)) return "";
        var completa = Path.GetFullPath(ruta);
        // La raíz del disco conserva su barra.
        return completa.Length > 1 ? completa.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) : completa;
    }

    /// <summary>
    /// El buzón primero, con el nombre de su carpeta, y después las compartidas en orden; un
    /// nombre que ya salió recibe " (N)" para que cada recurso tenga su dirección.
    /// </summary>
    public static IReadOnlyList<CarpetaCompartida> Raiz(string buzon, IReadOnlyList<CarpetaCompartida> compartidas)
    {
        var usados = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var raiz = new List<CarpetaCompartida>();
        foreach (var c in compartidas.Prepend(new CarpetaCompartida(CarpetaCompartida.NombreLimpio("", buzon), buzon, false)))
        {
            var nombre = c.Nombre;
            for (var n = 1; !usados.Add(nombre); n++) nombre = $"{c.Nombre} ({n})";
            raiz.Add(c with { Nombre = nombre });
        }
        return raiz;
    }
}
