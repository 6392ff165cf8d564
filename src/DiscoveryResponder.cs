using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace FileExplorerDesktop;

/// <summary>
/// Contesta a quien busca equipos en la red: cada datagrama que llega al puerto UDP 8766 recibe,
/// de vuelta a quien lo mandó, quiénes somos y en qué puerto escucha el servidor.
/// </summary>
public sealed class DiscoveryResponder(int port, string nombre, Action<string> log)
{
    public const int PuertoDeDescubrimiento = 8766;

    private UdpClient? _udp;

    public void Start()
    {
        var udp = new UdpClient(new IPEndPoint(IPAddress.Any, PuertoDeDescubrimiento));
        _udp = udp;
        var respuesta = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new { app = GalroroAuth.AppId, name = nombre, port }));
        new Thread(() => Contestar(udp, respuesta)) { IsBackground = true, Name = "galroro-descubrimiento" }.Start();
    }

    public void Stop()
    {
        _udp?.Close();
        _udp = null;
    }

    private void Contestar(UdpClient udp, byte[] respuesta)
    {
        while (true)
        {
            IPEndPoint? quien = null;
            try
            {
                udp.Receive(ref quien);
                udp.Send(respuesta, respuesta.Length, quien);
            }
            catch (ObjectDisposedException) { return; }
            catch (SocketException e)
            {
                // Cerrar el socket corta la espera con una SocketException: eso es apagarse.
                if (_udp != udp) return;
                log("Descubrimiento: " + e.Message);
            }
        }
    }
}
