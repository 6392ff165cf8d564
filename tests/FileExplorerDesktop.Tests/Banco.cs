using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

// Las pruebas comparten el estado estático del programa (permisos, vínculos, configuración).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace FileExplorerDesktop;

/// <summary>Lo que comparten las pruebas: puertos, carpetas, equipos vinculados y pedidos a mano.</summary>
internal static class Banco
{
    static Banco()
    {
        // Mono lee HOME al arrancar: la orden de pruebas del README la pone en una carpeta temporal.
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (!home.StartsWith(Path.GetTempPath().TrimEnd('/'), StringComparison.Ordinal))
            throw new InvalidOperationException($"HOME={home} no es temporal: corré las pruebas como dice el README");
    }

    public static int PuertoLibre()
    {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        var puerto = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return puerto;
    }

    public static string Carpeta()
    {
        var d = Path.Combine(Path.GetTempPath(), "galroro-pruebas", Guid.NewGuid().ToString("n"));
        Directory.CreateDirectory(d);
        return d;
    }

    /// <summary>Sin configuración guardada, como un equipo recién instalado.</summary>
    public static void SinConfiguracion()
        => File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".galroro-config.json"));

    /// <summary>Un equipo que comparte una carpeta nueva desde la línea de órdenes.</summary>
    public static (ShareController Equipo, string Buzon, int Puerto) Compartiendo()
    {
        var equipo = new ShareController();
        var buzon = Carpeta();
        var puerto = PuertoLibre();
        Assert.Null(equipo.StartPorArgumentos(buzon, puerto));
        return (equipo, buzon, puerto);
    }

    /// <summary>Pide acceso y contesta el pedido del otro lado con <paramref name="nivel"/> (null: no).</summary>
    public static async Task<PairOutcome> Vincular(RemoteClient cliente, string? nivel)
    {
        GalroroAuth.ClearPending();
        var pedido = cliente.PairAsync();
        GalroroAuth.Request? llego = null;
        for (var i = 0; i < 200 && (llego = GalroroAuth.NextPending()) is null && !pedido.IsCompleted; i++) await Task.Delay(50);
        if (llego is not null) GalroroAuth.Resolve(llego.Id, nivel);
        return await pedido;
    }

    public static async Task<RemoteClient> Vinculado(int puerto, string nivel = GalroroAuth.LevelWrite)
    {
        var cliente = new RemoteClient("127.0.0.1", puerto, "");
        Assert.Equal(PairOutcome.Granted, await Vincular(cliente, nivel));
        return cliente;
    }

    public static void Escribir(string ruta, string texto) => File.WriteAllText(ruta, texto);

    /// <summary>Un pedido HTTP escrito a mano por TLS; devuelve el código de la respuesta.</summary>
    public static int Crudo(int puerto, string metodo, string ruta, string? token, string cabeceras = "", string cuerpo = "")
    {
        using var tcp = new TcpClient("127.0.0.1", puerto);
        using var ssl = new SslStream(tcp.GetStream(), false, (_, _, _, _) => true);
        ssl.AuthenticateAsClient("127.0.0.1");
        var bytes = Encoding.UTF8.GetBytes(cuerpo);
        var pedido = $"{metodo} {ruta} HTTP/1.1\r\nHost: 127.0.0.1\r\nConnection: close\r\nContent-Length: {bytes.Length}\r\n" +
                     (token is null ? "" : $"{GalroroAuth.TokenHeader}: {token}\r\n") + cabeceras + "\r\n";
        ssl.Write(Encoding.UTF8.GetBytes(pedido));
        ssl.Write(bytes);
        var linea = new StreamReader(ssl, Encoding.ASCII).ReadLine() ?? "";
        return int.Parse(linea.Split(' ')[1]);
    }

    public static string Token(int puerto) => RemoteTokens.For("127.0.0.1", puerto)!.Token;

    /// <summary>Espera a que la cola termine todo lo que tiene.</summary>
    public static async Task Vaciar(TransferQueue cola)
    {
        for (var i = 0; i < 600 && cola.IsBusy; i++) await Task.Delay(50);
        Assert.False(cola.IsBusy);
    }
}
