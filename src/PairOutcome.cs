namespace FileExplorerDesktop;

/// <summary>Cómo terminó un pedido de acceso a otro equipo (<see cref="RemoteClient.PairAsync"/>).</summary>
public enum PairOutcome { Granted, Busy, Unreachable, Denied, TimedOut, Ringing, Suspended }
