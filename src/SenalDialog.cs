/*
 * A fixed-size modal dialog for editing the signalling server address, starting from the address
 * passed in. On Aceptar the text is trimmed and checked by GalroroInternet.PorQueNoSirve. Only a
 * null result stores it in Elegida and closes with OK. Any other result shows that text as a
 * warning and keeps the dialog open.
 */
using System.Drawing;
using System.Windows.Forms;

namespace FileExplorerDesktop;

/// <summary>
/// La señal que usa el servidor: el sitio adonde sube su huella y cada uno publica a dónde llegarle.
/// </summary>
public sealed class SenalDialog : Form
{
    private readonly TextBox _campo;

    /// <summary>La dirección puesta, sin la barra del final; vacía si no se confirmó nada.</summary>
    public string Elegida { get; private set; } = "";

    public SenalDialog(string actual)
    {
        Text = "Servidor que nos presenta";
        Font = new Font("Segoe UI", 9F);
        BackColor = Marca.Fondo;
        ForeColor = Marca.Tinta;
        ClientSize = new Size(540, 250);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = MaximizeBox = false;

        // Rows 0, 1 and 3 size to their content, while row 2 takes all remaining height (Percent
        // 100).
        var grid = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(14), ColumnCount = 1, RowCount = 4 };
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        grid.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        grid.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        Controls.Add(grid);

        grid.Controls.Add(new Label
        {
            Text = "Acá los equipos se dicen dónde están, para poder encontrarse desde\ncualquier red. Los archivos nunca pasan por este servidor: van directos\nde un equipo al otro.",
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 8)
        }, 0, 0);

        _campo = new TextBox { Dock = DockStyle.Fill, Text = actual, Margin = new Padding(0, 0, 0, 8) };
        grid.Controls.Add(_campo, 0, 1);

        grid.Controls.Add(new Label
        {
            Text = "El otro equipo tiene que usar el mismo servidor. Si no, van a dejar de\nencontrarse y ninguno de los dos va a poder decirte por qué.\n\nY quien maneje el servidor ve la huella y la dirección de tus equipos:\nponé uno tuyo, o de alguien en quien confíes.",
            AutoSize = true,
            ForeColor = Marca.TextoSuave,
            Margin = new Padding(0, 0, 0, 8)
        }, 0, 2);

        // RightToLeft places the first button added at the right edge: Aceptar, then Cancelar to
        // its left, then the reset button.
        var botones = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Margin = new Padding(0)
        };
        var aceptar = new Button { Text = "Aceptar", AutoSize = true };
        var cancelar = new Button { Text = "Cancelar", AutoSize = true, DialogResult = DialogResult.Cancel };
        var valores = new Button { Text = "Volver a la de fábrica", AutoSize = true };
        botones.Controls.Add(aceptar);
        botones.Controls.Add(cancelar);
        // The reset button is added only when the starting address differs from the factory one.
        // Later edits in the box do not add or remove it.
        if (actual != GalroroInternet.LibretaDeFabrica) botones.Controls.Add(valores);
        grid.Controls.Add(botones, 0, 3);

        // Reset only fills the box; nothing is stored until Aceptar passes the check.
        valores.Click += (_, _) => _campo.Text = GalroroInternet.LibretaDeFabrica;
        aceptar.Click += (_, _) =>
        {
            // TrimEnd removes every trailing slash, so "abc//" becomes "abc".
            var dir = _campo.Text.Trim().TrimEnd('/');
            var porque = GalroroInternet.PorQueNoSirve(dir);
            // A non-null result is the reason to show; returning here leaves Elegida unchanged.
            if (porque is not null)
            {
                MessageBox.Show(this, porque, "Galroro", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            Elegida = dir;
            DialogResult = DialogResult.OK;
            Close();
        };
        // Enter runs the same validating handler, and Escape triggers Cancelar, which closes with
        // Cancel and leaves Elegida empty.
        AcceptButton = aceptar;
        CancelButton = cancelar;
        Vestuario.Vestir(this);
    }
}
