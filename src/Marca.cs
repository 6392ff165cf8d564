/*
 * Holds the app's active color palette and exposes each color as a static property that reads
 * whichever of three fixed palettes is current. Aplicar switches palettes by theme and raises
 * Cambio so subscribers can repaint. Until Aplicar is called, the light palette and Tema.Claro are
 * in effect.
 */
using System;
using System.Drawing;

namespace FileExplorerDesktop;

public static class Marca
{
    /// <summary>
    /// Splits a 0xRRGGBB value into its bytes, so 0x3E4095 gives R=62, G=64, B=149, with alpha
    /// fully opaque.
    /// </summary>
    private static Color Hex(uint rgb) => Color.FromArgb((int)(rgb >> 16 & 0xFF), (int)(rgb >> 8 & 0xFF), (int)(rgb & 0xFF));

    /// <summary>
    /// The palettes below pass their sixteen colors in this positional order, so the order must
    /// match for each property to get the intended color.
    /// </summary>
    private sealed record Paleta(Color Indigo, Color SobreIndigo, Color Cielo, Color Gris, Color Tinta, Color TextoSuave, Color Fondo, Color FondoBarra, Color Linea, Color LineaSuave, Color Seleccion, Color SeleccionSinFoco, Color PanelActivo, Color Error, Color Ok, Color Destructivo);

    private static readonly Paleta Clara = new(Hex(0x3E4095), Hex(0xFFFFFF), Hex(0x8AD1EB), Hex(0xE6E7E8), Hex(0x191A2E), Hex(0x55576E), Hex(0xFFFFFF), Hex(0xF7F7FA), Hex(0xE2E3EC), Hex(0xEEEFF4), Hex(0xE2E3F6), Hex(0xEFEFF8), Hex(0xDDDDF2), Hex(0xB3261E), Hex(0x2E7D32), Hex(0xC62828));
    private static readonly Paleta Oscura = new(Hex(0x8F92E8), Hex(0x0D0E1C), Hex(0x8AD1EB), Hex(0x0A0B18), Hex(0xE9EAF4), Hex(0xA0A3BC), Hex(0x1A1C33), Hex(0x101124), Hex(0x32354F), Hex(0x262943), Hex(0x2A2D57), Hex(0x232642), Hex(0x36385E), Hex(0xFF7B72), Hex(0x7EE787), Hex(0xEF5350));
    private static readonly Paleta Contrastada = new(Hex(0xFFFF00), Hex(0x000000), Hex(0x00FFFF), Hex(0x000000), Hex(0xFFFF00), Hex(0xFFFFFF), Hex(0x000000), Hex(0x1A1A1A), Hex(0xFFFFFF), Hex(0x808080), Hex(0x333399), Hex(0x1A1A1A), Hex(0x333399), Hex(0xFF5555), Hex(0x55FF55), Hex(0xFFFF00));

    /// <summary>
    /// Every color property reads through this field, so it reflects whatever Aplicar last set.
    /// </summary>
    private static Paleta _p = Clara;

    public static Color Indigo => _p.Indigo;
    public static Color SobreIndigo => _p.SobreIndigo;
    public static Color Cielo => _p.Cielo;
    public static Color Gris => _p.Gris;
    public static Color Tinta => _p.Tinta;
    public static Color TextoSuave => _p.TextoSuave;
    public static Color Fondo => _p.Fondo;
    public static Color FondoBarra => _p.FondoBarra;
    public static Color Linea => _p.Linea;
    public static Color LineaSuave => _p.LineaSuave;
    public static Color Seleccion => _p.Seleccion;
    public static Color SeleccionSinFoco => _p.SeleccionSinFoco;
    public static Color PanelActivo => _p.PanelActivo;
    public static Color Error => _p.Error;
    public static Color Ok => _p.Ok;
    public static Color Destructivo => _p.Destructivo;

    public static event Action? Cambio;

    public static Tema Actual { get; private set; } = Tema.Claro;

    public static void Aplicar(Tema tema)
    {
        // Returning early on the same theme means Cambio fires only on an actual change.
        if (tema == Actual) return;
        Actual = tema;
        // Any Tema value other than Oscuro or AltoContraste falls back to the light palette.
        _p = tema switch { Tema.Oscuro => Oscura, Tema.AltoContraste => Contrastada, _ => Clara };
        // Raised after _p is updated, so handlers read the new colors.
        Cambio?.Invoke();
    }
}
