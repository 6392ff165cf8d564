/*
 * Exercises the sharing side end to end: a ShareController serves folders on a free loopback port,
 * and a RemoteClient paired through Banco.Vinculado lists, downloads, uploads, creates and deletes
 * there. Hand-written requests from Banco.Crudo check the status codes the server gives. Other
 * tests check which shared folders survive in the saved configuration, that sharing from the
 * command line leaves that file alone, and how starting and stopping affects probing and UDP
 * discovery. Each test that starts a server stops it in a finally block, so the listener is
 * released even when an assertion fails.
 */
using System.Drawing.Imaging;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace FileExplorerDesktop;

public class CompartirTests
{
    [Fact]
    public async Task OtroEquipoVinculadoListaBajaSubeCreaYBorra()
    {
        var (equipo, buzon, puerto) = Banco.Compartiendo();
        try
        {
            Banco.Escribir(Path.Combine(buzon, "hola.txt"), "hola");
            // An 800×400 PNG whose thumbnail is checked further down; llegó.txt, uploaded later,
            // is the non-image case.
            using (var bmp = new Bitmap(800, 400)) bmp.Save(Path.Combine(buzon, "foto.png"), ImageFormat.Png);
            var cliente = await Banco.Vinculado(puerto);
            var nombre = Path.GetFileName(buzon);

            var raiz = await cliente.ListAsync("/");
            // Command-line sharing exposes only the inbox, so the root lists exactly one entry
            // named after that folder.
            Assert.Equal(["/" + nombre], raiz.Select(e => e.Path));
            var hola = (await cliente.ListAsync("/" + nombre)).Single(e => e.Name == "hola.txt");
            // 4 is the byte length of "hola".
            Assert.Equal(4, hola.Size);

            var local = Banco.Carpeta();
            await cliente.DownloadAsync(hola.Path, Path.Combine(local, "hola.txt"), hola.Size);
            Assert.Equal("hola", File.ReadAllText(Path.Combine(local, "hola.txt")));

            Banco.Escribir(Path.Combine(local, "subida.txt"), "de acá para allá");
            // name: gives the remote file a different name from the local one; the accented name
            // and text must arrive unchanged.
            await cliente.UploadAsync(Path.Combine(local, "subida.txt"), "/" + nombre, name: "llegó.txt");
            Assert.Equal("de acá para allá", File.ReadAllText(Path.Combine(buzon, "llegó.txt")));

            Assert.True(await cliente.MkdirAsync($"/{nombre}/nueva"));
            // Creating a folder that already exists reports false rather than throwing.
            Assert.False(await cliente.MkdirAsync($"/{nombre}/nueva"));
            Assert.True(Directory.Exists(Path.Combine(buzon, "nueva")));
            await cliente.DeleteAsync($"/{nombre}/nueva");
            await cliente.DeleteAsync($"/{nombre}/hola.txt");
            Assert.False(Directory.Exists(Path.Combine(buzon, "nueva")));
            Assert.False(File.Exists(Path.Combine(buzon, "hola.txt")));
            // A second delete of the same file surfaces as NotFoundException.
            await Assert.ThrowsAsync<RemoteClient.NotFoundException>(() => cliente.DeleteAsync($"/{nombre}/hola.txt"));

            var vista = await cliente.VistaAsync($"/{nombre}/foto.png", GalroroAuth.VistaMaxima);
            // Asked with VistaMaxima, the server returns a JPEG scaled to 512×256, keeping the 2:1
            // ratio of the 800×400 source (factor 0.64 on both sides).
            using (var img = Image.FromStream(new MemoryStream(vista!)))
                Assert.Equal((512, 256, ImageFormat.Jpeg.Guid), (img.Width, img.Height, img.RawFormat.Guid));
            // A file that is not an image yields null instead of a thumbnail.
            Assert.Null(await cliente.VistaAsync($"/{nombre}/llegó.txt", GalroroAuth.VistaMaxima));
        }
        finally { equipo.Stop(); }
    }

    [Fact]
    public void CompartirYDejarDeCompartirQuedaEnLaConfiguracion()
    {
        // Starts from no saved file, so the second ShareController below only knows what Compartir
        // wrote.
        Banco.SinConfiguracion();
        var equipo = new ShareController();
        var fotos = Banco.Carpeta();
        var otras = Path.Combine(Banco.Carpeta(), "Fotos");
        Directory.CreateDirectory(otras);

        // The given name is trimmed to "Fotos". In the next call the empty name falls back to the
        // folder's own name, also Fotos, which is already taken, so it becomes "Fotos (1)".
        Assert.Equal("Fotos", equipo.Compartir(fotos, "  Fotos ", soloLectura: true));
        // El mismo nombre en otra carpeta se distingue; la misma carpeta o el buzón no se comparten dos veces.
        Assert.Equal("Fotos (1)", equipo.Compartir(otras, "", soloLectura: false));
        // A trailing separator still names the same folder, so this is refused like any duplicate;
        // the inbox and a missing folder also give null.
        Assert.Null(equipo.Compartir(fotos + Path.DirectorySeparatorChar, "Otra vez", false));
        Assert.Null(equipo.Compartir(equipo.Buzon, "Buzón", false));
        Assert.Null(equipo.Compartir(Path.Combine(fotos, "no-existe"), "Nada", false));

        var despues = new ShareController();
        // What is saved keeps the plain name for both; the "(1)" suffix only shows in Carpetas,
        // which puts the inbox first as Galroro.
        Assert.Equal([new CarpetaCompartida("Fotos", fotos, true), new CarpetaCompartida("Fotos", otras, false)], despues.Compartidas);
        Assert.Equal(["Galroro", "Fotos", "Fotos (1)"], despues.Carpetas.Select(c => c.Nombre));
        // The match ignores case: the upper-cased path still counts as shared.
        Assert.True(despues.EstaCompartida(fotos.ToUpperInvariant()));

        Assert.True(despues.DejarDeCompartir(fotos));
        // Unsharing twice gives false the second time, and the configuration read back from disk
        // holds only the other folder.
        Assert.False(despues.DejarDeCompartir(fotos));
        Assert.Equal([otras], AppConfig.Load().Compartidas.Select(c => c.Ruta));
    }

    [Fact]
    public async Task CompartirDesdeLaLineaDeOrdenesNoTocaLaConfiguracion()
    {
        // Saves one shared folder first, so there is a configuration file whose exact text can be
        // compared after the command-line start.
        Banco.SinConfiguracion();
        var guardada = new ShareController();
        guardada.Compartir(Banco.Carpeta(), "Guardada", false);
        var ruta = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".galroro-config.json");
        var antes = File.ReadAllText(ruta);

        var (equipo, buzon, puerto) = Banco.Compartiendo();
        try
        {
            Assert.Equal(antes, File.ReadAllText(ruta));
            var cliente = await Banco.Vinculado(puerto);
            // The saved share Guardada is not served either: the root shows only the command-line
            // inbox.
            Assert.Equal([Path.GetFileName(buzon)], (await cliente.ListAsync("/")).Select(e => e.Name));
        }
        finally { equipo.Stop(); }
    }

    [Fact]
    public async Task EncenderYApagarElServidorYElDescubrimiento()
    {
        Banco.SinConfiguracion();
        var equipo = new ShareController();
        // The visibility setting is persisted, since a fresh controller reads false; QuedarVisible
        // by itself does not start the server.
        equipo.SetVisibleAlAbrir(false);
        equipo.QuedarVisible();
        Assert.False(equipo.IsRunning);
        Assert.False(new ShareController().VisibleAlAbrir);

        var buzon = Banco.Carpeta();
        var puerto = Banco.PuertoLibre();
        // Start gives null on success and an error text on failure, as the last assertion shows.
        Assert.Null(equipo.Start(buzon, puerto));
        try
        {
            Assert.NotNull(await RemoteClient.ProbeAsync("127.0.0.1", puerto));
            using var udp = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0));
            udp.Client.ReceiveTimeout = 5000;
            // A datagram to the discovery port, here a single byte, gets a JSON reply naming the
            // app and the server's port.
            udp.Send([1], 1, new IPEndPoint(IPAddress.Loopback, DiscoveryResponder.PuertoDeDescubrimiento));
            IPEndPoint? quien = null;
            var respuesta = Encoding.UTF8.GetString(udp.Receive(ref quien));
            Assert.Contains($"\"port\":{puerto}", respuesta);
            Assert.Contains("\"app\":\"galroro\"", respuesta);
            // Unlike the command-line start, Start stores the inbox in the configuration.
            Assert.Equal(buzon, AppConfig.Load().Buzon);
        }
        finally { equipo.Stop(); }
        Assert.False(equipo.IsRunning);
        Assert.Contains("Servidor detenido.", equipo.LogText);
        // Once stopped, probing the port finds nothing.
        Assert.Null(await RemoteClient.ProbeAsync("127.0.0.1", puerto));
        Assert.Equal("La carpeta del buzón no existe", equipo.Start(Path.Combine(buzon, "no-existe"), puerto));
    }

    [Fact]
    public async Task ElServidorSeNiegaSinTokenFueraDeLaCarpetaConHashMaloYRangoPasado()
    {
        var (equipo, buzon, puerto) = Banco.Compartiendo();
        try
        {
            Banco.Escribir(Path.Combine(buzon, "diez.txt"), "0123456789");
            // secreto.txt sits beside the inbox, outside everything shared; both the literal and
            // the percent-encoded ../ below must give 404.
            Banco.Escribir(Path.Combine(buzon, "..", "secreto.txt"), "no");
            await Banco.Vinculado(puerto);
            var token = Banco.Token(puerto);
            var nombre = Path.GetFileName(buzon);

            // A missing or unknown token gives 401.
            Assert.Equal(401, Banco.Crudo(puerto, "GET", "/?json=1", null));
            Assert.Equal(401, Banco.Crudo(puerto, "GET", "/?json=1", "0123"));
            Assert.Equal(200, Banco.Crudo(puerto, "GET", $"/{nombre}/diez.txt", token));
            Assert.Equal(404, Banco.Crudo(puerto, "GET", $"/{nombre}/../secreto.txt", token));
            Assert.Equal(404, Banco.Crudo(puerto, "GET", $"/{nombre}/..%2Fsecreto.txt", token));
            // On the 10-byte file, bytes=4- is a valid range (206), while bytes=10- starts at the
            // file length and gives 416.
            Assert.Equal(206, Banco.Crudo(puerto, "GET", $"/{nombre}/diez.txt", token, "Range: bytes=4-\r\n"));
            Assert.Equal(416, Banco.Crudo(puerto, "GET", $"/{nombre}/diez.txt", token, "Range: bytes=10-\r\n"));
            // Deleting a shared folder's root is refused with 403.
            Assert.Equal(403, Banco.Crudo(puerto, "DELETE", $"/{nombre}", token));

            var cuerpo = "contenido";
            // The hash header carries the lowercase hex SHA-256 of the body. A hash of other text
            // gives 422 and leaves no file named roto.txt, partial or complete.
            var malo = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes("otro"))).ToLowerInvariant();
            var bueno = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(cuerpo))).ToLowerInvariant();
            Assert.Equal(422, Banco.Crudo(puerto, "POST", $"/{nombre}", token, $"X-Filename: roto.txt\r\n{GalroroAuth.HashHeader}: {malo}\r\n", cuerpo));
            Assert.Empty(Directory.GetFiles(buzon, "roto.txt*"));
            // A filename that climbs out with ../ is rejected with 400 even when the hash is
            // correct.
            Assert.Equal(400, Banco.Crudo(puerto, "POST", $"/{nombre}", token, $"X-Filename: ../fuera.txt\r\n{GalroroAuth.HashHeader}: {bueno}\r\n", cuerpo));
            Assert.Equal(201, Banco.Crudo(puerto, "POST", $"/{nombre}", token, $"X-Filename: bien.txt\r\n{GalroroAuth.HashHeader}: {bueno}\r\n", cuerpo));
        }
        finally { equipo.Stop(); }
    }

    [Fact]
    public async Task UnaCarpetaDeSoloLecturaOUnPaseDeLecturaNoDejanEscribir()
    {
        var (equipo, buzon, puerto) = Banco.Compartiendo();
        try
        {
            var protegida = Banco.Carpeta();
            // Sharing while the server runs takes effect without a restart.
            equipo.Compartir(protegida, "Protegida", soloLectura: true);
            var escritor = await Banco.Vinculado(puerto);
            var archivo = Path.Combine(Banco.Carpeta(), "a.txt");
            Banco.Escribir(archivo, "a");
            // Sin haber listado la raíz el cliente no lo sabe: se lo dice el servidor.
            await Assert.ThrowsAsync<RemoteClient.ReadOnlyException>(() => escritor.UploadAsync(archivo, "/Protegida"));
            // After listing the root, the client marks the folder read-only and treats every path
            // under it as read-only as well.
            Assert.Contains((await escritor.ListAsync("/")), e => e.Name == "Protegida" && e.ReadOnly);
            Assert.True(escritor.EsSoloLectura("/Protegida/sub"));

            // Forgetting the local pass and revoking it on the server makes the next pairing a
            // fresh request, answered this time with the read level.
            RemoteTokens.Forget("127.0.0.1", puerto);
            GalroroAuth.Revoke(RemoteTokens.ClientIdFor("127.0.0.1", puerto));
            var lector = await Banco.Vinculado(puerto, GalroroAuth.LevelRead);
            Assert.False(lector.CanWrite);
            // A read pass is refused even in the writable inbox.
            await Assert.ThrowsAsync<RemoteClient.ReadOnlyException>(() => lector.MkdirAsync("/" + Path.GetFileName(buzon) + "/x"));
        }
        finally { equipo.Stop(); }
    }
}
