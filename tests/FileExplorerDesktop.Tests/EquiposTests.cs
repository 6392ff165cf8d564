/*
 * Tests pairing and device identity: access requests answered with read, write or nothing,
 * revocation, the cap on waiting requests, the grants file on disk and certificate pinning.
 * Contestador is a TLS server that plays a remote device by replaying canned status and body pairs
 * in order. It is used here to check that "timbre" answers are waited out while a suspension is
 * not, and the transfer tests reuse it.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Text;

namespace FileExplorerDesktop;

public class EquiposTests
{
    [Fact]
    public async Task ElPedidoDeAccesoSeContestaLeerEscribirOoNo()
    {
        var (equipo, _, puerto) = Banco.Compartiendo();
        try
        {
            var cliente = new RemoteClient("127.0.0.1", puerto, "");
            // A null level denies the request and leaves the client without a token; the same
            // client can then ask again and be granted read.
            Assert.Equal(PairOutcome.Denied, await Banco.Vincular(cliente, null));
            Assert.False(cliente.HasToken);
            Assert.Equal(PairOutcome.Granted, await Banco.Vincular(cliente, GalroroAuth.LevelRead));
            Assert.False(cliente.CanWrite);
            // The grant is keyed by the client id for this host and port and carries the device
            // name, this machine's own, since both sides run in one process.
            var autorizado = Assert.Single(equipo.AuthorisedDevices(), g => g.Id == RemoteTokens.ClientIdFor("127.0.0.1", puerto));
            Assert.Equal(GalroroAuth.DeviceName, autorizado.Name);

            // Revocado, su próximo pedido recibe 401 y el pase se olvida; puede pedir de nuevo.
            GalroroAuth.Revoke(autorizado.Id);
            await Assert.ThrowsAsync<RemoteClient.RevokedException>(() => cliente.ListAsync("/"));
            Assert.False(cliente.HasToken);
            Assert.Equal(PairOutcome.Granted, await Banco.Vincular(cliente, GalroroAuth.LevelWrite));
            Assert.True(cliente.CanWrite);
        }
        finally { equipo.Stop(); }
    }

    [Fact]
    public async Task ElNombreDelEquipoLlegaAInfo()
    {
        // Mientras no contesta no se sabe si da vistas: se le vuelve a preguntar.
        var puerto = Banco.PuertoLibre();
        var cliente = new RemoteClient("127.0.0.1", puerto, "");
        Assert.False(await cliente.DaVistasAsync());
        var equipo = new ShareController();
        Assert.Null(equipo.StartPorArgumentos(Banco.Carpeta(), puerto));
        try
        {
            // The earlier false, given while nothing listened, was not kept: the question is sent
            // again now that the server is up.
            Assert.True(await cliente.DaVistasAsync());
            // The custom name is trimmed to "Sala"; an empty one brings back the system name.
            GalroroAuth.SetCustomDeviceName("  Sala  ");
            var info = await RemoteClient.ProbeAsync("127.0.0.1", puerto);
            Assert.Equal(("galroro", 2, "pc", "Sala", true, true), (info!.App, info.Proto, info.Type, info.Name, info.Vistas, info.RaizLista));
            GalroroAuth.SetCustomDeviceName("");
            Assert.Equal(GalroroAuth.SystemDeviceName, (await RemoteClient.ProbeAsync("127.0.0.1", puerto))!.Name);
        }
        finally { equipo.Stop(); }
    }

    [Fact]
    public async Task ConDieciseisEsperandoElSiguienteOyeOcupado()
    {
        var (equipo, _, puerto) = Banco.Compartiendo();
        try
        {
            // Sixteen requests fill the waiting list.
            for (var i = 0; i < 16; i++) Assert.True(GalroroAuth.Submit(new GalroroAuth.Request("espera" + i, "E", "127.0.0.1")));
            // Uno que ya espera no ocupa otro lugar; uno nuevo no entra.
            Assert.True(GalroroAuth.IsWaiting("espera0"));
            // A seventeenth is rejected, and a real pairing attempt hears Busy.
            Assert.False(GalroroAuth.Submit(new GalroroAuth.Request("otro", "O", "127.0.0.1")));
            Assert.Equal(PairOutcome.Busy, await new RemoteClient("127.0.0.1", puerto, "").PairAsync());
        }
        finally { equipo.Stop(); }
        // After Stop, no request is left pending.
        Assert.Null(GalroroAuth.NextPending());
    }

    [Fact]
    public void UnPermisoLevantaElRechazoYElArchivoSeRelee()
    {
        // Resolving an unknown id with null marks it denied; an explicit Authorize lifts that and
        // issues a 64-character token.
        GalroroAuth.Resolve("vetado", null);
        Assert.Equal("denied", GalroroAuth.StateOf("vetado"));
        var g = GalroroAuth.Authorize("vetado", "V", GalroroAuth.LevelRead);
        Assert.Equal("granted", GalroroAuth.StateOf("vetado"));
        Assert.Equal(64, g.Token.Length);

        // Otro proceso escribe el archivo: la próxima consulta lo ve.
        var ruta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".galroro-grants.json");
        // The grants file is replaced wholesale, so the token issued above no longer matches
        // anything.
        File.WriteAllText(ruta, "{\"de-afuera\":{\"name\":\"Afuera\",\"token\":\"t0k3n\",\"level\":\"rw\"}}");
        Assert.Equal("de-afuera", GalroroAuth.GrantForToken("t0k3n")!.Id);
        Assert.Null(GalroroAuth.GrantForToken(g.Token));
        File.WriteAllText(ruta, "{roto");
        // With the file unreadable, the last good copy is kept: the outside grant is still found
        // and can still write, as its level was rw.
        Assert.True(GalroroAuth.GrantForToken("t0k3n")!.CanWrite);

        // Sin poder escribir el archivo, la revocación no pasa por hecha.
        using (new FileStream(ruta, FileMode.Open, FileAccess.Read, FileShare.Read))
            Assert.ThrowsAny<IOException>(() => GalroroAuth.Revoke("de-afuera"));
    }

    [Fact]
    public async Task UnCertificadoDistintoDelFijadoNoPasa()
    {
        var (equipo, _, puerto) = Banco.Compartiendo();
        try
        {
            // Pins a fingerprint of 64 zeros that the server's certificate cannot match: the probe
            // gives null and the listing fails in a way EsCaidaDeConexion counts as a lost
            // connection.
            RemoteTokens.SaveFingerprint("127.0.0.1", puerto, new string('0', 64));
            Assert.Null(await RemoteClient.ProbeAsync("127.0.0.1", puerto));
            var fallo = await Assert.ThrowsAnyAsync<Exception>(() => new RemoteClient("127.0.0.1", puerto, "").ListAsync("/"));
            Assert.True(RemoteClient.EsCaidaDeConexion(fallo));
        }
        finally { equipo.Stop(); }
        // La primera vez se fija lo que se ve.
        var (otro, _, puerto2) = Banco.Compartiendo();
        try
        {
            Assert.NotNull(await RemoteClient.ProbeAsync("127.0.0.1", puerto2));
            // A host and port seen for the first time pin the certificate actually presented,
            // which is this app's own.
            Assert.Equal(TlsIdentity.Fingerprint(), RemoteTokens.FingerprintFor("127.0.0.1", puerto2));
        }
        finally { otro.Stop(); }
    }

    [Fact]
    public async Task ElTimbreSeEsperaYLaSuspensionNo()
    {
        // Replies are served in order: the 503 "timbre" answers are waited out so the first
        // listing ends empty, while the 403 "suspendido" becomes SuspendedException.
        var respuestas = new Queue<(int, string)>([(503, "{\"error\":\"timbre\"}"), (503, "{\"error\":\"timbre\"}"), (200, "[]"),
            (200, "[]"), (403, "{\"error\":\"suspendido\"}")]);
        var puerto = Contestador(respuestas);
        var cliente = new RemoteClient("127.0.0.1", puerto, "");
        Assert.Empty(await cliente.ListAsync("/"));
        await Assert.ThrowsAsync<RemoteClient.SuspendedException>(() => cliente.ListAsync("/"));
    }

    /// <summary>Un servidor que contesta, en orden, lo que se le dio: hace de otro equipo con timbre.</summary>
    internal static int Contestador(Queue<(int Estado, string Cuerpo)> respuestas)
    {
        // Port 0 lets the system choose a free port, which is returned to the caller while the
        // thread serves.
        var oyente = new TcpListener(IPAddress.Loopback, 0);
        oyente.Start();
        // Each queued reply serves exactly one connection; once the queue is empty the listener
        // stops.
        new Thread(() =>
        {
            while (respuestas.Count > 0)
            {
                using var tcp = oyente.AcceptTcpClient();
                using var ssl = new SslStream(tcp.GetStream());
                // Presents the app's own certificate, as the real server does.
                ssl.AuthenticateAsServer(TlsIdentity.Certificate());
                var lector = new StreamReader(ssl, Encoding.ASCII);
                string? linea;
                var largo = 0;
                // Reads header lines up to the blank one. [15..] drops the 15 characters of
                // "Content-Length:", and int.Parse accepts the leading space, so "Content-Length:
                // 42" gives 42.
                while (!string.IsNullOrEmpty(linea = lector.ReadLine()))
                    if (linea!.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) largo = int.Parse(linea[15..]);
                lector.ReadBlock(new char[largo], 0, largo);   // lo que sube, para cerrar sin cortarle
                var (estado, cuerpo) = respuestas.Dequeue();
                // Content-Length is taken from the string length, which equals the byte count for
                // these ASCII bodies; Connection: close makes the client open a new connection for
                // the next reply.
                ssl.Write(Encoding.ASCII.GetBytes($"HTTP/1.1 {estado} X\r\nContent-Type: application/json\r\nContent-Length: {cuerpo.Length}\r\nConnection: close\r\n\r\n{cuerpo}"));
            }
            oyente.Stop();
        }) { IsBackground = true }.Start();
        return ((IPEndPoint)oyente.LocalEndpoint).Port;
    }
}
