namespace FileExplorerDesktop;

/// <summary>
/// Cola de transferencias. Encola lo que el usuario pide y lo va pasando uno a
/// uno por un worker de fondo, con reintentos: subidas, bajadas, copias
/// locales y de PC a PC. El progreso se publica en Transferred de cada job y
/// con el evento Changed.
/// </summary>
public sealed class TransferQueue
{
    private static long _nextId;

    private readonly List<Job> _jobs = new();
    private readonly object _lock = new();

    private Task? _worker;
    private CancellationTokenSource? _cancel;

    /// <summary>Se dispara cuando cambia algún job (progreso, estado).</summary>
    public event Action? Changed;

    // Tope de reintentos por job y espera fija entre ellos.
    private const int MaxAttempts = 3;
    private static readonly TimeSpan RetryDelay = TimeSpan.FromMilliseconds(1500);

    // Esperas al timbre, aparte de los reintentos y sin descontarlos.
    private const int MaxDoorbellWaits = 3;

    /// <summary>
    /// Carpetas de origen que se mudaron enteras. Cuando la cola se vacía, se
    /// borra cada una si quedó vacía.
    /// </summary>
    private readonly List<Folder> _movedFolders = new();

    // ── API ──────────────────────────────────────────────────────────

    public IReadOnlyList<Job> Jobs
    {
        // A copy is returned so callers can enumerate it without holding the lock.
        get { lock (_lock) return _jobs.ToList(); }
    }

    /// <summary>Jobs que aún no terminan, para el resumen de la ventana.</summary>
    public int Pending
    {
        get { lock (_lock) return _jobs.Count(j => j.State is JobState.Waiting or JobState.Running); }
    }

    public int Failed
    {
        get { lock (_lock) return _jobs.Count(j => j.State == JobState.Failed); }
    }

    public bool IsBusy => Pending > 0;

    /// <summary>Si la cola recibió un pedido de cancelación (CancelAll).</summary>
    public bool IsCancelling => _cancel?.IsCancellationRequested == true;

    public void Enqueue(IEnumerable<Job> jobs, IEnumerable<Folder>? movedFolders = null)
    {
        var added = jobs.ToList();
        var folders = movedFolders?.ToList() ?? new();
        // Un movimiento sin archivos puede traer carpetas igual: hay que
        // engancharlas.
        if (added.Count == 0 && folders.Count == 0) return;
        lock (_lock)
        {
            _jobs.AddRange(added);
            _movedFolders.AddRange(folders);
            RenovarCancelacion();
        }
        Raise();
        StartWorker();
    }

    /// <summary>
    /// Si la cancelación de antes ya corrió, arranca de nuevo con una fresca.
    /// </summary>
    private void RenovarCancelacion()
    {
        // Only a source that was already cancelled is replaced; a live one is kept so a running
        // job can still be cancelled by CancelAll.
        if (_cancel is { IsCancellationRequested: true }) _cancel = new();
    }

    /// <summary>Reintenta un job fallado (sin tocar el resto).</summary>
    public void Retry(long id)
    {
        lock (_lock)
        {
            var j = _jobs.FirstOrDefault(j => j.Id == id && j.State == JobState.Failed);
            if (j == null) return;
            j.State = JobState.Waiting;
            // Attempts goes back to zero so the retried job gets the full MaxAttempts budget.
            j.Attempts = 0;
            j.Error = null;
            RenovarCancelacion();
        }
        Raise();
        StartWorker();
    }

    public void RetryAllFailed()
    {
        lock (_lock)
        {
            foreach (var j in _jobs.Where(j => j.State == JobState.Failed))
            {
                j.State = JobState.Waiting;
                j.Attempts = 0;
                j.Error = null;
            }
            RenovarCancelacion();
        }
        Raise();
        StartWorker();
    }

    /// <summary>Quita de la lista los ya terminados (listo/fallido/cancelado).</summary>
    public void ClearFinished()
    {
        lock (_lock) _jobs.RemoveAll(j => j.IsFinished);
        Raise();
    }

    /// <summary>Cancela todo lo que aún está en espera y el job en curso.</summary>
    public void CancelAll()
    {
        lock (_lock)
        {
            // Only Waiting jobs are marked here; the Running job becomes Cancelled through the
            // token when its loop ends.
            foreach (var j in _jobs.Where(j => j.State == JobState.Waiting)) j.State = JobState.Cancelled;
        }
        try { _cancel?.Cancel(); }
        catch { /* ya cancelada */ }
        Raise();
    }

    // ── Internals ─────────────────────────────────────────────────────

    private void Raise()
    {
        // Los suscriptores son la UI: que su falla no mate el trabajo en cola.
        try { Changed?.Invoke(); }
        catch { /* best-effort */ }
    }

    /// <summary>Throttle para jobs con mucho progreso.</summary>
    private DateTime _lastProgress = DateTime.MinValue;

    private void RaiseProgress()
    {
        var now = DateTime.UtcNow;
        // Progress raises at most once every 250 ms; updates in between only change Transferred.
        if (now - _lastProgress < TimeSpan.FromMilliseconds(250)) return;
        _lastProgress = now;
        Raise();
    }

    private void StartWorker()
    {
        lock (_lock)
        {
            // Only one RunLoopAsync may run at a time; jobs are claimed strictly one by one in
            // list order.
            if (_worker is { IsCompleted: false }) return; // ya está corriendo
            // A new source replaces any earlier one only when no worker is running, so the loop
            // and TokenActual see the same token.
            _cancel = new();
            _worker = Task.Run(RunLoopAsync);
        }
    }

    private Job? ClaimNext()
    {
        lock (_lock)
        {
            var j = _jobs.FirstOrDefault(j => j.State == JobState.Waiting);
            // Clearing _worker inside the same lock that found no Waiting job lets StartWorker see
            // no running worker and start a new loop, so a job enqueued right after this check is
            // never stranded.
            if (j == null) { _worker = null; return null; } // se duerme
            j.State = JobState.Running;
            // Transferred resets when a job is claimed, so a retried job's progress starts at zero
            // again.
            Interlocked.Exchange(ref j.Transferred, 0);
            return j;
        }
    }

    private CancellationToken TokenActual()
    {
        lock (_lock) return (_cancel ??= new()).Token;
    }

    private async Task RunLoopAsync()
    {
        while (ClaimNext() is { } job)
        {
            // The token is read once per job: a CancelAll after this point cancels this job, and
            // the next job gets whatever source is current then.
            var ct = TokenActual();
            Raise();
            string? lastError = null;
            Exception? ultimoFallo = null;
            var landed = false;
            var aborted = false;
            var esperasDeTimbre = 0;
            while (job.Attempts < MaxAttempts && !landed && !ct.IsCancellationRequested)
            {
                job.Attempts++;
                try
                {
                    await RunJobAsync(job, ct);
                    landed = true;
                }
                catch (OperationCanceledException) when (ct.IsCancellationRequested)
                {
                    aborted = true;
                    break;
                }
                catch (RemoteClient.ReadOnlyException ro)
                {
                    lastError = ro.Message; // el equipo no deja — reintentar no cambia nada
                    break;
                }
                catch (RemoteClient.RevokedException rev)
                {
                    lastError = rev.Message; // token rechazado — reintentar tampoco
                    break;
                }
                catch (RemoteClient.SuspendedException sus)
                {
                    lastError = sus.Message;
                    break;
                }
                catch (RemoteClient.RingingException rg)
                {
                    // No contesta el otro lado: se espera a que aparezca; no
                    // se cuenta como reintento, pero la espera es acotada.
                    lastError = rg.Message; // queda de último mensaje si todo fracasa
                    ultimoFallo = rg;
                    // De PC a PC se espera a los dos lados: el que no suena contesta enseguida.
                    var equiposEsperados = new[] { job.Source, job.Target }.Where(c => c != null).ToList();
                    if (equiposEsperados.Count == 0) break;
                    if (++esperasDeTimbre > MaxDoorbellWaits) break;
                    // Undoing the increment keeps doorbell waits out of the MaxAttempts budget;
                    // MaxDoorbellWaits bounds them separately, so a job can make up to 3 real
                    // attempts plus 3 waits.
                    job.Attempts--; // la espera no es un reintento
                    try { foreach (var equipo in equiposEsperados) await equipo!.WaitUntilAnsweredAsync(null, ct); }
                    catch (OperationCanceledException) { aborted = true; break; }
                    catch (RemoteClient.RingingException) { break; } // no aparece
                    // aparece: vuelta al while y se reintenta
                }
                catch (RemoteClient.NotFoundException nf)
                {
                    lastError = nf.Message; // 404 — reintentar no hace aparecer nada
                    break;
                }
                catch (Exception ex)
                {
                    lastError = ex.Message;
                    ultimoFallo = ex;
                    // No delay after the last attempt, so a job that fails 3 times ends without an
                    // extra 1.5 s wait.
                    if (job.Attempts < MaxAttempts)
                    {
                        try { await Task.Delay(RetryDelay, ct); }
                        catch (OperationCanceledException) { aborted = true; break; }
                    }
                }
            }

            if (landed)
            {
                // The original is deleted only after a successful transfer; a failed delete still
                // leaves the job Done, with the reason in Error.
                if (job.DeleteSourceOnSuccess) await DeleteSourceAsync(job, ct);
                job.State = JobState.Done;
            }
            else if (aborted || ct.IsCancellationRequested)
            {
                DropPartial(job);
                job.State = JobState.Cancelled;
            }
            else
            {
                job.Error = lastError ?? "error desconocido";
                job.State = JobState.Failed;
            }

            // La limpieza se hace al vaciarse la cola del todo — no al llegar
            // cada carpeta, porque entonces atropellaba las subcarpetas que
            // todavía no llegaron.
            if (Pending == 0)
                await PruneMovedFoldersAsync(ct);

            Raise();

            // On cancellation the last failure is passed as null, so a cancelled job never marks a
            // machine as down.
            ContarComoEstaElEquipo(job, landed, aborted || ct.IsCancellationRequested ? null : ultimoFallo);
        }

        // Pruning again when the loop ends catches folders enqueued with no jobs at all, since
        // such an enqueue never enters the inner loop.
        await PruneMovedFoldersAsync(TokenActual());

        Raise();
    }

    /// <summary>
    /// Borra cada carpeta de origen enganchada por <see cref="Enqueue"/>,
    /// navegando recursivo y borrando las que quedaron vacías, siempre que
    /// todos los jobs de mover que salían de ella hayan terminado bien.
    /// </summary>
    private async Task PruneMovedFoldersAsync(CancellationToken ct)
    {
        List<Folder> locations;
        lock (_lock)
        {
            if (_movedFolders.Count == 0) return;
            // The list is taken and cleared under the lock, so each folder is tried at most once
            // even if pruning runs twice.
            locations = _movedFolders.ToList();
            _movedFolders.Clear();
        }

        foreach (var folder in locations)
        {
            bool podada;
            // A folder is pruned only if every move job that came from it, on the same client by
            // reference, is Done; one Failed or Cancelled job keeps the whole folder.
            lock (_lock)
                podada = _jobs.Where(j => j.DeleteSourceOnSuccess
                    && ReferenceEquals(j.Source, folder.Client)
                    && IsUnder(j.SourcePath, folder.Path, remote: folder.Client != null))
                    .All(j => j.State == JobState.Done);
            try { if (podada) await PruneIfEmptyAsync(folder.Client, folder.Path, ct); }
            catch { /* best-effort */ }
        }
    }

    private static async Task<bool> PruneIfEmptyAsync(RemoteClient? client, string path, CancellationToken ct)
    {
        if (client is not null)
        {
            var entries = await client.ListAsync(path, ct);
            foreach (var entry in entries.Where(e => e.IsDir).ToList())
                await PruneIfEmptyAsync(client, entry.Path, ct);
            // The folder is listed again after its subfolders are pruned, because the first
            // listing still held the subfolders that were just deleted.
            if ((await client.ListAsync(path, ct)).Count > 0) return false;
            await client.DeleteAsync(path, ct);
            return true;
        }

        // A local folder that is already gone counts as pruned.
        if (!Directory.Exists(path)) return true;
        foreach (var dir in Directory.GetDirectories(path)) await PruneIfEmptyAsync(null, dir, ct);
        if (Directory.GetFileSystemEntries(path).Length > 0) return false;
        Directory.Delete(path);
        return true;
    }

    /// <summary>Si <paramref name="path"/> está adentro de <paramref name="folder"/>.</summary>
    private static bool IsUnder(string path, string folder, bool remote)
    {
        var sep = remote ? "/" : Path.DirectorySeparatorChar.ToString();
        // The trailing separator stops a sibling from matching: "C:\a" is not treated as holding
        // "C:\ab\x".
        var root = folder.EndsWith(sep) ? folder : folder + sep;
        // Remote paths are compared case-sensitively and local ones case-insensitively.
        return path.StartsWith(root, remote ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Etiqueta una falla de conexión con el equipo que la causó, para saber a
    /// cuál de los dos lados de un job PC→PC marcar como caído. El
    /// <see cref="Exception.InnerException"/> lleva el fallo original.
    /// </summary>
    private sealed class FalloDeEquipo : Exception
    {
        public RemoteClient Equipo { get; }
        public FalloDeEquipo(RemoteClient equipo, Exception causa)
            : base(causa.Message, causa) => Equipo = equipo;
    }

    /// <summary>
    /// Corre <paramref name="bloque"/> y, si tira una caída de conexión, la
    /// etiqueta con el equipo. Las demás fallas siguen como están.
    /// </summary>
    private static async Task ConEquipoAsync(RemoteClient equipo, Func<Task> bloque)
    {
        try { await bloque(); }
        catch (Exception ex) when (ex is not OperationCanceledException
            && RemoteClient.EsCaidaDeConexion(ex))
        {
            throw new FalloDeEquipo(equipo, ex);
        }
    }

    /// <summary>
    /// Camina la cadena de causas buscando al equipo que etiquetó el fallo.
    /// </summary>
    private static RemoteClient? QuienSeFue(Exception fallo)
    {
        for (var e = fallo; e is not null; e = e.InnerException)
            if (e is FalloDeEquipo etiquetado) return etiquetado.Equipo;
        return null;
    }

    /// <summary>
    /// Anota el resultado de un job en el estado de los equipos: si llegó, los
    /// dos lados respondieron; si cayó la conexión, se marca caído al que se
    /// fue (o al único equipo del job).
    /// </summary>
    private void ContarComoEstaElEquipo(Job job, bool llego, Exception? fallo)
    {
        var equipos = new[] { job.Source, job.Target }.Where(c => c != null).ToList();

        RemoteClient? caido;
        if (llego)
        {
            // El job terminó: los dos lados respondieron en el medio.
            foreach (var c in equipos) c!.Caido = false;
            return;
        }
        if (fallo == null || !RemoteClient.EsCaidaDeConexion(fallo))
            return; // no es la red la que falló
        caido = QuienSeFue(fallo);
        // With no tagged machine, the blame falls only on the single machine of a one-sided job; a
        // PC to PC job with no tag marks neither side.
        if (caido == null && equipos.Count == 1) caido = equipos[0];
        if (caido != null) caido.Caido = true;
    }

    private async Task RunJobAsync(Job job, CancellationToken ct)
    {
        if (job.Source == null && job.Target != null)
        {
            await job.Target.UploadAsync(job.SourcePath, job.TargetDir, (sent, _) =>
            {
                Interlocked.Exchange(ref job.Transferred, sent);
                RaiseProgress();
            }, ct, job.DestName);
        }
        else if (job.Source != null && job.Target == null)
        {
            var dest = LocalDestFor(job);
            await job.Source.DownloadAsync(job.SourcePath, dest, job.Size, (sent, _) =>
            {
                Interlocked.Exchange(ref job.Transferred, sent);
                RaiseProgress();
            }, ct);
        }
        else if (job.Source == null && job.Target == null)
        {
            // De local a local, para poder mover carpetas completas por la
            // misma cola.
            await CopyLocalAsync(job, (sent, _) =>
            {
                Interlocked.Exchange(ref job.Transferred, sent);
                RaiseProgress();
            }, ct);
        }
        else
        {
            // De PC a PC: se baja a un temporal local y se sube después.
            await RelayAsync(job, (sent, _) =>
            {
                Interlocked.Exchange(ref job.Transferred, sent);
                RaiseProgress();
            }, ct);
        }
    }

    /// <summary>Carpeta temporal donde se estacionan los archivos de PC a PC.</summary>
    private static string RelayTempDir()
    {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "galroro-relay")).FullName;
    }

    /// <summary>
    /// La cancelación a medio camino: borra el .part parcial y, en PC a PC,
    /// la copia temporal. Los errores no son del job (se tragan).
    /// </summary>
    private static void DropPartial(Job job)
    {
        try
        {
            if (job.Source != null && job.Target != null)
            {
                var temp = Path.Combine(RelayTempDir(), job.Name);
                if (File.Exists(temp + ".part")) File.Delete(temp + ".part");
                if (File.Exists(temp)) File.Delete(temp);
            }
            else if (job.Target != null)
            {
                // Uploads leave no local partial file to remove.
                return;
            }
            else
            {
                // For an upload the partial lives remotely; here the .part name is built again
                // from LocalDestFor, which gives the same path only while the destination is
                // resolved the same way.
                var dest = LocalDestFor(job);
                if (File.Exists(dest + ".part")) File.Delete(dest + ".part");
            }
        }
        catch
        {
            // Best-effort: nunca se culpa al job de la limpieza.
        }
    }

    private static async Task RelayAsync(Job job, Action<long, long> progress, CancellationToken ct)
    {
        var temp = Path.Combine(RelayTempDir(), job.Name);
        var bajado = new FileInfo(temp);
        // Si el temporal ya está entero de un intento anterior, no se baja de
        // nuevo.
        if (!bajado.Exists || job.Size <= 0 || bajado.Length != job.Size)
        {
            await ConEquipoAsync(job.Source!, () => job.Source!.DownloadAsync(
                job.SourcePath, temp, job.Size, (sent, _) => progress(sent / 2, job.Size), ct));
        }

        // The relay temp file is named only by job.Name, so two relays of files with the same name
        // share one temp path.
        var half = job.Size > 0 ? job.Size / 2 : 0;
        await ConEquipoAsync(job.Target!, () => job.Target!.UploadAsync(temp, job.TargetDir, (sent, _) =>
            progress(half + (sent + 1) / 2, job.Size), ct, job.DestName));

        try { File.Delete(temp); } catch { /* best-effort */ }
    }

    /// <summary>
    /// De local a local como un job más, para que mover carpetas completas
    /// pase por la misma máquina de estados que el resto (reintentos, progreso,
    /// cancelación).
    /// </summary>
    private static async Task CopyLocalAsync(Job job, Action<long, long> progress, CancellationToken ct)
    {
        var dest = LocalDestFor(job);
        // This check stops FileMode.Create on the .part, followed by the move, from overwriting
        // the source with itself.
        if (string.Equals(Path.GetFullPath(job.SourcePath), Path.GetFullPath(dest), StringComparison.OrdinalIgnoreCase))
            throw new IOException("El origen y el destino son el mismo archivo");

        var part = dest + ".part";
        Directory.CreateDirectory(Path.GetDirectoryName(dest)!);

        var total = new FileInfo(job.SourcePath).Length;
        long done = 0;
        using (var input = new FileStream(job.SourcePath, FileMode.Open, FileAccess.Read, FileShare.Read, 64 * 1024, useAsync: true))
        using (var output = new FileStream(part, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true))
        {
            var buffer = new byte[64 * 1024];
            int read;
            while ((read = await input.ReadAsync(buffer, ct)) > 0)
            {
                await output.WriteAsync(buffer.AsMemory(0, read), ct);
                done += read;
                progress(done, total);
            }
        }

        // Un copiado que no llegó completo no es un éxito.
        if (done < total)
            throw new IOException($"Copia incompleta: {done} de {total} bytes");

        // Del .part al final recién cuando está entero.
        File.Move(part, dest, overwrite: true);
    }

    /// <summary>
    /// Destino local del job: salida de un download, o copia local. Sin
    /// Overwrite se esquiva a "Nombre (N)".
    /// </summary>
    private static string LocalDestFor(Job job)
    {
        var dest = Path.Combine(job.TargetDir, job.DestName ?? job.Name);
        return job.Overwrite ? dest : UniqueLocalPath(dest);
    }

    /// <summary>
    /// El primer nombre libre entre <paramref name="taken"/>: separa la base de
    /// la extensión y agrega " (N)" antes de la extensión.
    /// </summary>
    public static string NextFreeName(ICollection<string> taken, string name)
    {
        if (!taken.Contains(name)) return name;
        var rootName = Path.GetFileNameWithoutExtension(name);
        var ext = Path.GetExtension(name);
        var n = 1;
        while (taken.Contains($"{rootName} ({n}){ext}")) n++;
        return $"{rootName} ({n}){ext}";
    }

    /// <summary>
    /// Lo mismo de NextFreeName pero sobre un archivo real: el primer nombre
    /// que no exista, salvo que tenga su <c>.part</c> (una copia abierta se
    /// retoma, no se esquiva).
    /// </summary>
    private static string UniqueLocalPath(string desired)
    {
        var dir = Path.GetDirectoryName(desired)!;
        var stem = Path.GetFileNameWithoutExtension(desired);
        var ext = Path.GetExtension(desired);
        var dest = desired;
        var n = 1;
        // A name that has a .part next to it is kept, so a retry writes over its own partial
        // instead of moving on to "Name (N)".
        while (File.Exists(dest) && !File.Exists(dest + ".part"))
        {
            // For "foto.jpg" the names tried are "foto (1).jpg", then "foto (2).jpg", and so on.
            dest = Path.Combine(dir, $"{stem} ({n}){ext}");
            n++;
        }
        return dest;
    }

    /// <summary>
    /// Borra el original de un job de mover que terminó bien. Si falla, queda
    /// anotado en el Error del job.
    /// </summary>
    private static async Task DeleteSourceAsync(Job job, CancellationToken ct)
    {
        try
        {
            if (job.Source != null) await job.Source.DeleteAsync(job.SourcePath, ct);
            else File.Delete(job.SourcePath);
        }
        catch (Exception ex)
        {
            job.Error = $"no se pudo borrar el original: {ex.Message}";
        }
    }

    // ── Job ──────────────────────────────────────────────────────────

    public enum JobState { Waiting, Running, Done, Failed, Cancelled }

    /// <summary>
    /// Una carpeta que la cola tiene que borrar del equipo de origen una vez
    /// que la cola se vacía: navega recursivo, borra las que están vacías y
    /// deja las que tienen archivos. Todo como best-effort.
    /// </summary>
    public sealed record Folder(RemoteClient? Client, string Path);

    public sealed class Job
    {
        /// <summary>
        /// Ids come from a static counter, so they are unique across all queues in the process.
        /// </summary>
        public long Id { get; } = Interlocked.Increment(ref _nextId);
        public required string Name { get; init; }
        public RemoteClient? Source { get; init; }   // null ⇒ origen local
        public RemoteClient? Target { get; init; }   // null ⇒ destino local
        public required string SourcePath { get; init; } // ruta local o remota según el lado
        public required string TargetDir { get; init; }  // carpeta destino local o remota
        public bool DeleteSourceOnSuccess { get; init; }
        public long Size { get; init; }
        // Nombre distinto en el destino. Null = conserva el nombre del origen.
        public string? DestName { get; set; }
        // Por defecto un destino local ocupado se esquiva a "Nombre (N)"; con
        // Overwrite se usa el nombre de siempre.
        public bool Overwrite { get; set; }

        public volatile JobState State = JobState.Waiting;
        public volatile string? Error;
        /// <summary>
        /// Written with Interlocked from progress callbacks; readers should use Interlocked.Read.
        /// </summary>
        public long Transferred;       // bytes transferidos acumulados
        public int Attempts;

        public bool IsFinished => State is JobState.Done or JobState.Failed or JobState.Cancelled;
        public string Route => (Source?.Label ?? "esta PC") + " → " + (Target?.Label ?? "esta PC");

    }
}
