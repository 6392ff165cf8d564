namespace FileExplorerDesktop;

/// <summary>Los temas de color que sabe aplicar <see cref="Marca"/>.</summary>
public enum Tema { Claro, Oscuro, AltoContraste }
