namespace FileExplorerDesktop;

/// <summary>Un TreeView que pinta en memoria antes de mostrar, para que no parpadee al dibujarlo a mano.</summary>
public sealed class ArbolSinParpadeo : TreeView
{
    public ArbolSinParpadeo()
    {
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.AllPaintingInWmPaint, true);
        DoubleBuffered = true;
    }
}
