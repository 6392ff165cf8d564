/*
 * Drives TransferQueue through all four pairings of local and remote source and target, plus moves
 * that remove the source. Jobs are enqueued, and the tests wait with Banco.Vaciar until the queue
 * is idle before checking each job's State, Attempts and Error and the files on disk. Other cases
 * cover a destination that rings the "timbre", resuming from a .part file, which failures are
 * retried, and cancelling.
 */
namespace FileExplorerDesktop;

public class TransferenciasTests
{
    [Fact]
    public async Task BajadaSubidaCopiaLocalYDePcAPcPorLaMismaCola()
    {
        var (a, buzonA, puertoA) = Banco.Compartiendo();
        var (b, buzonB, puertoB) = Banco.Compartiendo();
        try
        {
            var equipoA = await Banco.Vinculado(puertoA);
            var equipoB = await Banco.Vinculado(puertoB);
            var nombreA = "/" + Path.GetFileName(buzonA);
            var nombreB = "/" + Path.GetFileName(buzonB);
            var local = Banco.Carpeta();
            var otraLocal = Banco.Carpeta();
            Banco.Escribir(Path.Combine(buzonA, "de-a.txt"), "de A.");
            // Files with the same names already at two destinations force the renames checked
            // below.
            Banco.Escribir(Path.Combine(buzonB, "de-a.txt"), "ya estaba");
            Banco.Escribir(Path.Combine(local, "de-aca.txt"), "de acá");
            Banco.Escribir(Path.Combine(otraLocal, "de-aca.txt"), "ya estaba");

            var cola = new TransferQueue();
            // Sizes are byte counts: "de A." is 5 bytes and "de acá" is 7 in UTF-8, since á takes
            // two. The local copy has no DestName yet lands as "de-aca (1).txt", while the
            // device-to-device job gets its free name from NextFreeName over B's listing.
            cola.Enqueue([
                new TransferQueue.Job { Name = "de-a.txt", Source = equipoA, SourcePath = nombreA + "/de-a.txt", TargetDir = local, Size = 5 },
                new TransferQueue.Job { Name = "de-aca.txt", Target = equipoA, SourcePath = Path.Combine(local, "de-aca.txt"), TargetDir = nombreA, Size = 7 },
                new TransferQueue.Job { Name = "de-aca.txt", SourcePath = Path.Combine(local, "de-aca.txt"), TargetDir = otraLocal, Size = 7 },
                new TransferQueue.Job { Name = "de-a.txt", Source = equipoA, Target = equipoB, SourcePath = nombreA + "/de-a.txt", TargetDir = nombreB, Size = 5,
                    DestName = TransferQueue.NextFreeName((await equipoB.ListAsync(nombreB)).Select(e => e.Name).ToList(), "de-a.txt") },
            ]);
            await Banco.Vaciar(cola);

            // Every job ends Done with Transferred equal to its Size.
            Assert.All(cola.Jobs, j => Assert.Equal((TransferQueue.JobState.Done, j.Size), (j.State, j.Transferred)));
            Assert.Equal("de A.", File.ReadAllText(Path.Combine(local, "de-a.txt")));
            Assert.Equal("de acá", File.ReadAllText(Path.Combine(buzonA, "de-aca.txt")));
            Assert.Equal("de acá", File.ReadAllText(Path.Combine(otraLocal, "de-aca (1).txt")));
            Assert.Equal("de A.", File.ReadAllText(Path.Combine(buzonB, "de-a (1).txt")));
            // The upload job, second in order, describes its route as this PC to the device label.
            Assert.Equal("esta PC → " + equipoA.Label, cola.Jobs[1].Route);

            // Once everything is finished, ClearFinished leaves the list empty.
            cola.ClearFinished();
            Assert.Empty(cola.Jobs);
        }
        finally { a.Stop(); b.Stop(); }
    }

    [Fact]
    public async Task MoverUnaCarpetaBorraElOrigenYPodaLaCarpetaVacia()
    {
        var (equipo, buzon, puerto) = Banco.Compartiendo();
        try
        {
            var cliente = await Banco.Vinculado(puerto);
            var mudanza = Path.Combine(Banco.Carpeta(), "mudanza");
            Directory.CreateDirectory(Path.Combine(mudanza, "sub"));
            Banco.Escribir(Path.Combine(mudanza, "uno.txt"), "1");
            Banco.Escribir(Path.Combine(mudanza, "sub", "dos.txt"), "2");
            var destino = $"/{Path.GetFileName(buzon)}/mudanza";
            // The target folders exist beforehand; the jobs only carry files.
            await cliente.MkdirAsync(destino);
            await cliente.MkdirAsync(destino + "/sub");

            var cola = new TransferQueue();
            // DeleteSourceOnSuccess removes each file after it arrives. The Folder entry names the
            // source tree whose emptied folders, sub included, are then pruned.
            cola.Enqueue([
                new TransferQueue.Job { Name = "uno.txt", Target = cliente, SourcePath = Path.Combine(mudanza, "uno.txt"), TargetDir = destino, DeleteSourceOnSuccess = true },
                new TransferQueue.Job { Name = "dos.txt", Target = cliente, SourcePath = Path.Combine(mudanza, "sub", "dos.txt"), TargetDir = destino + "/sub", DeleteSourceOnSuccess = true },
            ], [new TransferQueue.Folder(null, mudanza)]);
            await Banco.Vaciar(cola);
            // Pruning can still be under way when the queue reports idle, so this waits up to 5 s
            // more.
            for (var i = 0; i < 100 && Directory.Exists(mudanza); i++) await Task.Delay(50);

            Assert.False(Directory.Exists(mudanza));
            Assert.Equal("2", File.ReadAllText(Path.Combine(buzon, "mudanza", "sub", "dos.txt")));
        }
        finally { equipo.Stop(); }
    }

    [Fact]
    public async Task DePcAPcSeEsperaAlEquipoQueTocaElTimbre()
    {
        var (a, buzonA, puertoA) = Banco.Compartiendo();
        try
        {
            var equipoA = await Banco.Vinculado(puertoA);
            Banco.Escribir(Path.Combine(buzonA, "timbre.txt"), "ding");
            // El destino suena al subirle y una vez más al preguntarle; después atiende y recibe.
            var respuestas = new Queue<(int, string)>([(503, "{\"error\":\"timbre\"}"), (503, "{\"error\":\"timbre\"}"), (200, "[]"), (200, "{}")]);
            // The destination is a Contestador answering the four replies listed above in turn.
            var destino = new RemoteClient("127.0.0.1", EquiposTests.Contestador(respuestas), "");
            var job = new TransferQueue.Job { Name = "timbre.txt", Source = equipoA, Target = destino,
                SourcePath = $"/{Path.GetFileName(buzonA)}/timbre.txt", TargetDir = "/destino", Size = 4 };
            var cola = new TransferQueue();
            cola.Enqueue([job]);
            await Banco.Vaciar(cola);
            Assert.Equal(TransferQueue.JobState.Done, job.State);
            // All four replies were used, so the transfer waited through the timbre instead of
            // giving up.
            Assert.Empty(respuestas);
        }
        finally { a.Stop(); }
    }

    [Fact]
    public async Task UnaBajadaSeRetomaDelPartYUnHashDistintoSeDescarta()
    {
        var (equipo, buzon, puerto) = Banco.Compartiendo();
        try
        {
            var cliente = await Banco.Vinculado(puerto);
            // 300 000 bytes following i×7 wrapped to a byte, so a wrong offset shows up as
            // different content.
            var datos = Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray();
            File.WriteAllBytes(Path.Combine(buzon, "grande.bin"), datos);
            var remota = $"/{Path.GetFileName(buzon)}/grande.bin";
            var local = Path.Combine(Banco.Carpeta(), "grande.bin");

            // A .part holds the correct first 200 000 bytes. A first progress report above 200 000
            // shows the download resumed from there rather than from zero.
            File.WriteAllBytes(local + ".part", datos.Take(200_000).ToArray());
            long primero = -1;
            await cliente.DownloadAsync(remota, local, datos.Length, (hecho, _) => { if (primero < 0) primero = hecho; });
            Assert.True(primero > 200_000);
            Assert.Equal(datos, File.ReadAllBytes(local));
            Assert.False(File.Exists(local + ".part"));

            File.Delete(local);
            // A .part of zeros has the right length but the wrong content, so the download throws
            // CorruptTransferException and no final file is created.
            File.WriteAllBytes(local + ".part", new byte[200_000]);
            await Assert.ThrowsAsync<RemoteClient.CorruptTransferException>(() => cliente.DownloadAsync(remota, local, datos.Length));
            Assert.False(File.Exists(local));
        }
        finally { equipo.Stop(); }
    }

    [Fact]
    public async Task LoQueFallaSeReintentaPeroUnaNegativaOUnPaseRevocadoNo()
    {
        var (equipo, buzon, puerto) = Banco.Compartiendo();
        try
        {
            var cliente = await Banco.Vinculado(puerto);
            // A read-only share to aim a refused upload at.
            equipo.Compartir(Banco.Carpeta(), "Protegida", soloLectura: true);
            var nombre = "/" + Path.GetFileName(buzon);
            var carpeta = Banco.Carpeta();
            var falta = Path.Combine(carpeta, "todavia-no.txt");
            var hay = Path.Combine(carpeta, "hay.txt");
            Banco.Escribir(hay, "hay");

            var cola = new TransferQueue();
            var sinArchivo = new TransferQueue.Job { Name = "todavia-no.txt", Target = cliente, SourcePath = falta, TargetDir = nombre };
            var negada = new TransferQueue.Job { Name = "hay.txt", Target = cliente, SourcePath = hay, TargetDir = "/Protegida" };
            cola.Enqueue([sinArchivo, negada]);
            await Banco.Vaciar(cola);
            // A missing source file is retried, 3 attempts before Failed; the read-only refusal
            // fails after its first attempt.
            Assert.Equal((TransferQueue.JobState.Failed, 3), (sinArchivo.State, sinArchivo.Attempts));
            Assert.Equal((TransferQueue.JobState.Failed, 1), (negada.State, negada.Attempts));
            Assert.Equal(2, cola.Failed);

            Banco.Escribir(falta, "ya está");
            // Retry by Id puts the failed job back, and it now succeeds because the file exists.
            cola.Retry(sinArchivo.Id);
            await Banco.Vaciar(cola);
            Assert.Equal(TransferQueue.JobState.Done, sinArchivo.State);
            Assert.Equal("ya está", File.ReadAllText(Path.Combine(buzon, "todavia-no.txt")));

            GalroroAuth.Revoke(RemoteTokens.ClientIdFor("127.0.0.1", puerto));
            var revocada = new TransferQueue.Job { Name = "hay.txt", Target = cliente, SourcePath = hay, TargetDir = nombre };
            cola.Enqueue([revocada]);
            await Banco.Vaciar(cola);
            // A revoked pass is not retried either: one attempt, and Error holds
            // RevokedException's message.
            Assert.Equal((TransferQueue.JobState.Failed, 1), (revocada.State, revocada.Attempts));
            Assert.Equal(new RemoteClient.RevokedException().Message, revocada.Error);
        }
        finally { equipo.Stop(); }
    }

    [Fact]
    public async Task CancelarTodoDejaCanceladoLoQueEsperaba()
    {
        var origen = Banco.Carpeta();
        var destino = Banco.Carpeta();
        // A 20 MB source is copied four times, so that jobs are still waiting when CancelAll runs.
        File.WriteAllBytes(Path.Combine(origen, "grande.bin"), new byte[20_000_000]);
        var cola = new TransferQueue();
        cola.Enqueue(Enumerable.Range(0, 4).Select(i => new TransferQueue.Job
            { Name = "grande.bin", SourcePath = Path.Combine(origen, "grande.bin"), TargetDir = destino, DestName = $"copia{i}.bin" }));
        cola.CancelAll();
        await Banco.Vaciar(cola);
        // The first job may already be running when CancelAll comes, so only the three behind it
        // must be Cancelled; no .part file may remain in the destination.
        Assert.All(cola.Jobs.Skip(1), j => Assert.Equal(TransferQueue.JobState.Cancelled, j.State));
        Assert.Empty(Directory.GetFiles(destino, "*.part"));
    }
}
