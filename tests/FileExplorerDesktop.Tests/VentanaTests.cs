/*
 * Tests two desktop pieces. The folder tree gains a shared section only after it is given shared
 * folders, keeps its nodes when given an equal list, and fills a folder's subfolders when that
 * node is expanded. The theme class raises its change event once per real change of theme.
 */
namespace FileExplorerDesktop;

public class VentanaTests
{
    [Fact]
    public void LaBarraMuestraLoCompartidoYAbreLasCarpetasAlExpandirlas()
    {
        var buzon = Banco.Carpeta();
        Directory.CreateDirectory(Path.Combine(buzon, "Beta"));
        Directory.CreateDirectory(Path.Combine(buzon, "alfa"));
        using var barra = new FolderTree();
        barra.CreateControl();
        var arbol = barra.Controls.OfType<TreeView>().Single();
        Assert.DoesNotContain(arbol.Nodes.Cast<TreeNode>(), n => n.Text == "Compartido");

        var fotos = Banco.Carpeta();
        // A local function, so each call builds a new list holding the same values.
        IReadOnlyList<CarpetaCompartida> Lista() => [new CarpetaCompartida("Buzón", buzon, false), new CarpetaCompartida("Fotos", fotos, true)];
        barra.MostrarCompartidas(Lista());
        var compartido = arbol.Nodes.Cast<TreeNode>().Single(n => n.Text == "Compartido");
        // The last argument picks the label's suffix: false gives "buzón" and true gives "sólo
        // lectura".
        Assert.Equal(["Buzón · buzón", "Fotos · sólo lectura"], compartido.Nodes.Cast<TreeNode>().Select(n => n.Text));

        // Una lista igual no rehace el árbol.
        var nodoBuzon = compartido.Nodes[0];
        barra.MostrarCompartidas(Lista());
        Assert.Same(nodoBuzon, arbol.Nodes.Cast<TreeNode>().Single(n => n.Text == "Compartido").Nodes[0]);

        nodoBuzon.Expand();
        // Here "alfa" comes before "Beta", so subfolders are sorted without regard to case; an
        // ordinal sort would put "Beta" first.
        Assert.Equal(["alfa", "Beta"], nodoBuzon.Nodes.Cast<TreeNode>().Select(n => n.Text));
    }

    [Fact]
    public void CambiarDeTemaAvisaUnaSolaVez()
    {
        var avisos = 0;
        void Contar() => avisos++;
        Marca.Cambio += Contar;
        try
        {
            Marca.Aplicar(Tema.Oscuro);
            Marca.Aplicar(Tema.Oscuro);
            Assert.Equal((1, Tema.Oscuro, Color.FromArgb(0x1A, 0x1C, 0x33)), (avisos, Marca.Actual, Marca.Fondo));
            Marca.Aplicar(Tema.AltoContraste);
            Assert.Equal(Color.FromArgb(0, 0, 0), Marca.Fondo);
        }
        finally
        {
            Marca.Aplicar(Tema.Claro);
            Marca.Cambio -= Contar;
        }
        // The count reaches 3: one for Oscuro, one for AltoContraste and one for restoring Claro.
        Assert.Equal((3, Color.FromArgb(255, 255, 255)), (avisos, Marca.Fondo));
    }
}
