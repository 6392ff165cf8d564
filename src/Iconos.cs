using System.Drawing.Drawing2D;

namespace FileExplorerDesktop;

/// <summary>Los glifos de la barra lateral, dibujados a mano en el color pedido y guardados.</summary>
public static class Iconos
{
    public enum Simbolo { Carpeta, Escritorio, Documentos, Descargas, Imagenes, Musica, Videos, Casa, Unidad, Compartida, FlechonDerecha, FlechonAbajo }

    private static readonly Dictionary<(Simbolo, int, Color), Image> Hechos = [];

    /// <summary>El glifo de <paramref name="lado"/> píxeles por lado en <paramref name="color"/>.</summary>
    public static Image Barra(Simbolo simbolo, int lado, Color color)
    {
        lock (Hechos)
        {
            if (Hechos.TryGetValue((simbolo, lado, color), out var hecho)) return hecho;
            var bmp = new Bitmap(lado, lado);
            using (var g = Graphics.FromImage(bmp))
            using (var lapiz = new Pen(color, Math.Max(1.5f, lado / 8f)) { StartCap = LineCap.Round, EndCap = LineCap.Round, LineJoin = LineJoin.Round })
            {
                g.SmoothingMode = SmoothingMode.AntiAlias;
                float l = lado;
                switch (simbolo)
                {
                    case Simbolo.FlechonDerecha:
                        g.DrawLines(lapiz, [new PointF(l * .35f, l * .2f), new PointF(l * .65f, l * .5f), new PointF(l * .35f, l * .8f)]);
                        break;
                    case Simbolo.FlechonAbajo:
                        g.DrawLines(lapiz, [new PointF(l * .2f, l * .35f), new PointF(l * .5f, l * .65f), new PointF(l * .8f, l * .35f)]);
                        break;
                    default:
                        // Una carpeta: la pestaña arriba a la izquierda y el cuerpo debajo.
                        g.DrawPolygon(lapiz, [new PointF(l * .1f, l * .25f), new PointF(l * .4f, l * .25f), new PointF(l * .5f, l * .35f),
                            new PointF(l * .9f, l * .35f), new PointF(l * .9f, l * .8f), new PointF(l * .1f, l * .8f)]);
                        break;
                }
            }
            return Hechos[(simbolo, lado, color)] = bmp;
        }
    }
}
