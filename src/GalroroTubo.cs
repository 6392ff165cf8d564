/*
 * Lets one machine hand a file to another through a shared in-memory pipe. Both ends call
 * Registro.Tomar with the same id to get the same Tubo. The sender calls Anunciar, then
 * EsperarReceptor, then Poner for each chunk and Terminar at the end. The receiver calls
 * EsperarEmisor, then Sacar until it returns null. Any timeout calls Fallar, which records the
 * reason and wakes both ends.
 */
using System.Collections.Concurrent;

namespace FileExplorerDesktop;

/// <summary>
/// Un tubo entre dos equipos.
///
/// El que manda el archivo anuncia nombre y tamaño, el que lo recibe se apunta,
/// y de ahí los bytes pasan de a pedazos por una cola acotada.
/// </summary>
public static class GalroroTubo
{
    /// <summary>
    /// If the variable is missing, is not a number, or is zero or negative, the wait is 120
    /// seconds.
    /// </summary>
    public static readonly int EsperaDeLaOtraPuntaSeg = int.TryParse(Environment.GetEnvironmentVariable("GALRORO_TUBO_ESPERA"),
        out var e) && e > 0 ? e : 120;

    public const int TrozosEnVuelo = 16;
    public const int TamanoDeTrozo = 65536;
    public const int EsperaDeTransferenciaSeg = 300;
    public const int MaxTubos = 32;

    public sealed class Tubo(string id)
    {
        public string Id { get; } = id;
        public string Nombre { get; private set; } = "";
        public long Tamano { get; private set; }
        public string De { get; private set; } = "";
        public DateTime Creado { get; } = DateTime.UtcNow;

        /// <summary>
        /// Holds at most 16 chunks, so a fast sender blocks in Poner until the receiver catches up.
        /// </summary>
        readonly BlockingCollection<byte[]> _cola = new(new ConcurrentQueue<byte[]>(), TrozosEnVuelo);
        readonly ManualResetEventSlim _hayEmisor = new();
        readonly ManualResetEventSlim _hayReceptor = new();
        public string? Error { get; private set; }
        public bool Cerrado { get; private set; }
        public bool HayEmisor => _hayEmisor.IsSet;
        public bool HayReceptor => _hayReceptor.IsSet;

        public void Anunciar(string nombre, long tamano, string de = "")
        {
            Nombre = nombre;
            Tamano = tamano;
            De = de;
            _hayEmisor.Set();
        }

        /// <summary>
        /// A value of zero or less uses the configured default wait.
        /// </summary>
        public bool EsperarReceptor(int segundos = 0) =>
            _hayReceptor.Wait(TimeSpan.FromSeconds(segundos > 0 ? segundos : EsperaDeLaOtraPuntaSeg));

        // Cada máquina lee y escribe con el ritmo de su disco; el que manda
        // espera a la otra punta.
        public bool Poner(byte[] datos)
        {
            if (Cerrado) return false;
            try
            {
                // Waits up to 300 seconds for room. A timeout, or the exception thrown once adding
                // has been completed by Fallar, marks the pipe failed.
                if (!_cola.TryAdd(datos, TimeSpan.FromSeconds(EsperaDeTransferenciaSeg)))
                {
                    Fallar("el que recibe dejó de leer");
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                Fallar("el que recibe dejó de leer");
                return false;
            }
        }

        public void Terminar()
        {
            try { _cola.CompleteAdding(); } catch (Exception) { }
        }

        public bool EsperarEmisor(int segundos = 0)
        {
            // The receiver is flagged before it waits, so a sender already in EsperarReceptor is
            // released even if Anunciar has not yet been called.
            _hayReceptor.Set();
            return _hayEmisor.Wait(TimeSpan.FromSeconds(segundos > 0 ? segundos : EsperaDeLaOtraPuntaSeg));
        }

        public byte[]? Sacar()
        {
            // The deadline is set on each call, so the sender gets up to 300 seconds for every
            // chunk. Polling every 500 ms lets a Fallar from the other end be seen quickly.
            var fin = DateTime.UtcNow.AddSeconds(EsperaDeTransferenciaSeg);
            while (true)
            {
                if (Error != null) throw new InvalidOperationException(Error);
                // This is true only after Terminar and once the queue is empty, so null means the
                // end of the data.
                if (_cola.IsCompleted) return null;
                if (_cola.TryTake(out var x, 500)) return x;
                if (DateTime.UtcNow > fin)
                {
                    Fallar("el que manda dejó de enviar");
                    throw new InvalidOperationException(Error);
                }
            }
        }

        public void Fallar(string motivo)
        {
            // Only the first reason is kept. Setting both events frees any end still waiting for
            // the other.
            Error ??= motivo;
            Cerrado = true;
            _hayEmisor.Set();
            _hayReceptor.Set();
            try { _cola.CompleteAdding(); } catch (Exception) { }
        }

        /// <summary>
        /// Only marks the pipe as closed. It does not wake waiters or complete the queue.
        /// </summary>
        public void Cerrar() => Cerrado = true;
    }

    public sealed class Registro(int maximo = MaxTubos)
    {
        readonly int _maximo = maximo;
        readonly Dictionary<string, Tubo> _tubos = [];
        readonly object _gate = new();

        /// <summary>
        /// Callers hold _gate. With the default 120 seconds, any pipe older than 240 seconds from
        /// creation is dropped, as is any closed pipe.
        /// </summary>
        void Limpiar()
        {
            var ahora = DateTime.UtcNow;
            // The keys are copied because entries are removed while looping.
            foreach (var id in new List<string>(_tubos.Keys))
            {
                var t = _tubos[id];
                if (t.Cerrado || (ahora - t.Creado).TotalSeconds > EsperaDeLaOtraPuntaSeg * 2)
                    _tubos.Remove(id);
            }
        }

        public Tubo? Tomar(string id)
        {
            lock (_gate)
            {
                Limpiar();
                if (_tubos.TryGetValue(id, out var t)) return t;
                // After cleanup, an unknown id gets no new pipe when the limit has been reached.
                if (_tubos.Count >= _maximo) return null;
                t = new Tubo(id);
                _tubos[id] = t;
                return t;
            }
        }

        public void Soltar(string id)
        {
            Tubo? t;
            // The pipe is removed under the lock and closed outside it.
            lock (_gate) _tubos.Remove(id, out t);
            t?.Cerrar();
        }

        public List<object> Esperando()
        {
            lock (_gate)
            {
                Limpiar();
                // Lists pipes whose sender has announced but that no receiver has claimed yet.
                return _tubos.Values
                    .Where(t => t.HayEmisor && !t.HayReceptor && !t.Cerrado)
                    .Select(t => (object)new { id = t.Id, nombre = t.Nombre, tamano = t.Tamano, de = t.De })
                    .ToList();
            }
        }

        public int Cuantos { get { lock (_gate) return _tubos.Count; } }
    }
}
