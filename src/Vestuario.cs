namespace FileExplorerDesktop;

/// <summary>Viste ventanas y menús con los colores de <see cref="Marca"/>.</summary>
public static class Vestuario
{
    public static void Vestir(Form ventana)
    {
        ventana.BackColor = Marca.Fondo;
        ventana.ForeColor = Marca.Tinta;
    }

    public static void Vestir(ContextMenuStrip menu)
    {
        menu.BackColor = Marca.Fondo;
        menu.ForeColor = Marca.Tinta;
    }
}
