using System.Collections.Concurrent;
using System.Text.Json;
using Comunes;

namespace SabioAPI.Services.Tiendanube
{
    /// <summary>
    /// Lo que ya se le dijo a cada tienda del cliente. El envío se calcula contra esto: sólo se
    /// le manda lo que cambió respecto de lo que ella tiene.
    /// </summary>
    public sealed class TiendanubeReferencia
    {
        private readonly string _raiz = Path.Combine(FuncionesComunes.PUBLIC_PATH, "tiendanube", "referencia");
        private readonly ConcurrentDictionary<string, TiendanubeReferenciaTienda> _enMemoria =
            new(StringComparer.OrdinalIgnoreCase);
        private readonly ConcurrentDictionary<string, SemaphoreSlim> _candados =
            new(StringComparer.OrdinalIgnoreCase);

        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        public TiendanubeReferenciaTienda Leer(string alias, long tiendaId)
        {
            // A name is loaded from disk only the first time; after that the copy in memory is
            // always the one returned, so disk is read once per name per process.
            var leida = _enMemoria.GetOrAdd(alias, CargarDeDisco);
            // A stored reference with no store id (fresh or unreadable file) never matches, so the
            // first read for a store starts from an empty reference.
            if (leida.TiendaId == tiendaId) return leida;

            // Cambió de tienda: lo que habíamos leído no sirve para ella. No se pisa lo leído:
            // quien está terminando un envío tiene la otra referencia agarrada, y se quedaría
            // escribiéndole a un objeto que ya no es el que el resto mira.
            leida = new TiendanubeReferenciaTienda { TiendaId = tiendaId };
            _enMemoria[alias] = leida;
            return leida;
        }

        public async Task CambiarAsync(
            string alias,
            TiendanubeReferenciaTienda leida,
            Action<TiendanubeReferenciaTienda> cambio)
        {
            var candado = _candados.GetOrAdd(alias, _ => new SemaphoreSlim(1, 1));
            await candado.WaitAsync();
            try
            {
                // Si mientras tanto se cambió de tienda, lo que se había leído ya no es lo
                // actual y no se le escribe.
                if (!_enMemoria.TryGetValue(alias, out var actual) || !ReferenceEquals(actual, leida)) return;

                // The change runs under the per-name semaphore, so two sends to the same store
                // never mutate the dictionaries at once.
                cambio(actual);

                Directory.CreateDirectory(_raiz);
                var archivo = Archivo(alias);
                var temporal = archivo + ".tmp";
                // Written to a side file and then moved over the real one, so a crash mid-write
                // leaves the previous file intact rather than a half-written JSON.
                await File.WriteAllTextAsync(temporal, JsonSerializer.Serialize(actual, Json));
                File.Move(temporal, archivo, true);
            }
            finally
            {
                candado.Release();
            }
        }

        /// <summary>Cuando se desconecta: la próxima tienda se le manda entero.</summary>
        public void Borrar(string alias)
        {
            // The memory copy is replaced, not removed, so a sender still holding the old object
            // fails the ReferenceEquals check in CambiarAsync and cannot write it back.
            _enMemoria[alias] = new TiendanubeReferenciaTienda();
            try { File.Delete(Archivo(alias)); }
            catch (IOException ex)
            {
                MyLogger.logger.Error(ex, "Tiendanube: no se pudo borrar la referencia de {Alias}", alias);
            }
        }

        private TiendanubeReferenciaTienda CargarDeDisco(string alias)
        {
            var archivo = Archivo(alias);
            try
            {
                // A missing file and an unreadable one both yield an empty reference, which makes
                // the next send carry everything.
                if (!File.Exists(archivo)) return new TiendanubeReferenciaTienda();
                return JsonSerializer.Deserialize<TiendanubeReferenciaTienda>(File.ReadAllText(archivo), Json)
                    ?? new TiendanubeReferenciaTienda();
            }
            catch (Exception ex) when (ex is IOException or JsonException)
            {
                // Sin referencia se manda todo: de más y ordenado, nunca de menos.
                MyLogger.logger.Warning(ex,
                    "Tiendanube: la referencia de {Alias} no se pudo leer; se toma de nuevo sin mandar nada", alias);
                return new TiendanubeReferenciaTienda();
            }
        }

        /// <summary>
        /// The file name goes through NombreSeguro, so two names that map to the same safe name
        /// share one file.
        /// </summary>
        private string Archivo(string alias) => Path.Combine(_raiz, TiendanubeActividad.NombreSeguro(alias) + ".json");
    }

    /// <summary>Lo que se mandó a cada ubicación de la tienda, artículo por artículo.</summary>
    public sealed class TiendanubeReferenciaTienda
    {
        /// <summary>
        /// Cuál tienda era. Si en el panel se desconectó y se eligió otra, estas cifras son de
        /// la anterior y no le corresponden a ésta.
        /// </summary>
        public long? TiendaId { get; set; }

        /// <summary>
        /// Serialized with the web defaults, so properties are stored camelCase; renaming one drops
        /// its value from files already on disk.
        /// </summary>
        public DateTime? Revisada { get; set; }
        public Dictionary<string, TiendanubeReferenciaArticulo> Articulos { get; set; } = new();
    }

    public sealed class TiendanubeReferenciaArticulo
    {
        /// <summary>
        /// Stock por nombre de ubicación, tal como está en la tienda. Sin valor, que es como
        /// llega de la API: la tienda lo aceptó pero no es una cifra; se trata como no saberlo
        /// y se vuelve a mandar la próxima.
        /// </summary>
        public Dictionary<string, int?> PorUbicacion { get; set; } = [];

        public decimal? Precio { get; set; }
        public decimal? Promocional { get; set; }
    }
}
