/*
 * Checks sharing over the internet against a loopback UPnP router and a Libreta server. The port
 * is mapped, the device is registered under its certificate fingerprint, and turning it off undoes
 * both, even while the router search is still running. It also checks that no router is found when
 * nothing answers, and which Libreta addresses are accepted.
 */
namespace FileExplorerDesktop;

public class InternetTests
{
    [Fact]
    public async Task TambienPorInternetAbreElPuertoSeAnotaYAlApagarLoDeshace()
    {
        var puertoSsdp = Banco.PuertoLibre();
        using var router = new RouterDeCasa(puertoSsdp, Banco.PuertoLibre(), _ => { });
        using var libreta = new Libreta(Banco.PuertoLibre(), _ => { });
        router.Start();
        libreta.Start();
        // GALRORO_ROUTER points the router search at the stub's SSDP port; it is cleared in
        // finally so later tests do not use it.
        Environment.SetEnvironmentVariable("GALRORO_ROUTER", $"127.0.0.1:{puertoSsdp}");
        GalroroInternet.LibretaBase = $"http://127.0.0.1:{libreta.Puerto}";

        var (equipo, _, puerto) = Banco.Compartiendo();
        try
        {
            equipo.CompartirPorInternet(true);
            Assert.True(equipo.PorInternet);
            // Waits up to 200 × 50 ms = 10 s for the registration, which happens in the
            // background.
            for (var i = 0; i < 200 && !equipo.LogText.Contains("Anotado en la libreta"); i++) await Task.Delay(50);
            Assert.Contains($"Puerto {puerto} abierto, me ven en 127.0.0.1", equipo.LogText);
            Assert.Contains($"Anotado en la libreta como 127.0.0.1:{puerto}", equipo.LogText);
            Assert.Equal($"127.0.0.1:{puerto}", libreta.Equipos[TlsIdentity.Fingerprint()]);
            Assert.Single(router.Mapeos);

            equipo.CompartirPorInternet(false);
            // Turning it off is checked at once, without waiting: the entry and the mapping are
            // already gone on return.
            Assert.Empty(libreta.Equipos);
            Assert.Empty(router.Mapeos);
            Assert.Contains($"Puerto {puerto} cerrado", equipo.LogText);

            // Apagado mientras todavía busca el router: el puerto que llegue a abrir se cierra igual.
            var antes = equipo.LogText.Length;
            equipo.CompartirPorInternet(true);
            equipo.CompartirPorInternet(false);
            for (var i = 0; i < 200 && equipo.LogText.IndexOf($"Puerto {puerto} cerrado", antes) < 0; i++) await Task.Delay(50);
            Assert.Empty(router.Mapeos);
        }
        finally
        {
            equipo.Stop();
            Environment.SetEnvironmentVariable("GALRORO_ROUTER", null);
        }
    }

    [Fact]
    public void SinRouterNoSeAnota()
    {
        Environment.SetEnvironmentVariable("GALRORO_ROUTER", $"127.0.0.1:{Banco.PuertoLibre()}");
        try
        {
            Assert.Null(GalroroInternet.Router.Buscar(300));
        }
        finally { Environment.SetEnvironmentVariable("GALRORO_ROUTER", null); }
    }

    [Theory]
    [InlineData("", "Escribí")]
    [InlineData("ftp://libreta.example", "no es una dirección")]
    [InlineData("https://libreta.example/api", "Va sólo la dirección")]
    [InlineData("http://libreta.example", "Sin cifrar")]
    [InlineData("http://172.32.0.1:8000", "Sin cifrar")]
    [InlineData("https://libreta.example:45443/", null)]
    [InlineData("http://192.168.1.5:8000", null)]
    [InlineData("http://172.20.0.1", null)]
    [InlineData("http://[::1]:8000", null)]
    public void LaDireccionDeLaLibreta(string direccion, string? motivo)
    {
        var porque = GalroroInternet.PorQueNoSirve(direccion);
        if (motivo is null) Assert.Null(porque);
        else Assert.Contains(motivo, porque);
    }
}
