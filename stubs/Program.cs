// Stand-in: arranca los dos stand-ins de servidores que no se pueden tener acá, el router de casa
// (RouterDeCasa) y la libreta de equipos (Libreta), los dos sólo en 127.0.0.1.
namespace FileExplorerDesktop;

public static class Program
{
    /// <summary><c>GalroroStubs.exe [PUERTO_SSDP] [PUERTO_ROUTER] [PUERTO_LIBRETA]</c>; Enter los apaga.</summary>
    public static void Main(string[] args)
    {
        int Puerto(int i, int porDefecto) => args.Length > i && int.TryParse(args[i], out var p) ? p : porDefecto;
        using var router = new RouterDeCasa(Puerto(0, 11900), Puerto(1, 11901), Console.WriteLine);
        using var libreta = new Libreta(Puerto(2, 11902), Console.WriteLine);
        router.Start();
        libreta.Start();
        Console.WriteLine($"Router: GALRORO_ROUTER=127.0.0.1:{router.PuertoSsdp}");
        Console.WriteLine($"Libreta: GALRORO_LIBRETA=http://127.0.0.1:{libreta.Puerto}");
        Console.WriteLine("Enter para terminar.");
        if (Console.ReadLine() is null) Thread.Sleep(Timeout.Infinite);
    }
}
