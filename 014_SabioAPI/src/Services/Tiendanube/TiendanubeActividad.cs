using System.Collections.Concurrent;
using System.Globalization;
using System.Text.Json;
using System.Threading.Channels;
using SabioAPI.Services.Diagnostics;
using QuataTia.DTOs.Tiendanube;

namespace SabioAPI.Services.Tiendanube
{
    /// <summary>
    /// Actividad de la integración con Tiendanube, por solicitante. Lo que entra y lo que sale
    /// queda anotado en un archivo por día, y se guardan los últimos treinta días.
    ///
    /// El espejo en vivo corre a parte: alguien abre la página de registros y toda solicitud o
    /// respuesta se le avisa en el momento. Es un avisador de un solo sentido hacia ese
    /// espacio; abrir y cerrar el espejo no toca el registro.
    /// </summary>
    public sealed class TiendanubeActividad
    {
        public TiendanubeActividad(EventosEnLogs eventos)
        {
            _eventos = eventos;
            _raiz = Path.Combine(Comunes.FuncionesComunes.PUBLIC_PATH, "tiendanube", "actividad");
        }

        #region fields

        /// <summary>Los registros del sitio, adonde van también los errores y los pedidos.</summary>
        private readonly EventosEnLogs _eventos;

        private const int DiasGuardados = 30;

        private const int TopeLista = 500;

        private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

        private readonly string _raiz;

        private readonly object _lock = new();

        /// <summary>Las pestañas que están mirando, por alias. Cada una con su propio canal.</summary>
        private readonly ConcurrentDictionary<string, ConcurrentDictionary<Guid, Channel<TiendanubeEnVivoDTO>>>
            _oyentes = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Cuándo le cayó el último pedido a cada sitio, lo veas o no.</summary>
        private readonly ConcurrentDictionary<string, DateTime> _ultimoAviso = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>Si hay un trabajo largo andando, y de qué va, por alias.</summary>
        private readonly ConcurrentDictionary<string, TiendanubeTrabajoDTO>
            _trabajos = new(StringComparer.OrdinalIgnoreCase);

        #endregion fields

        #region metodos

        /// <summary>
        /// Guarda una actividad y se la manda a quien esté mirando el registro. No puede
        /// tumbar lo que se está atendiendo: si el archivo no se puede escribir, se avisa y
        /// se sigue; esto es un anuncio, no la operación.
        /// </summary>
        public void Registrar(string alias, TiendanubeActividadDTO actividad)
        {
            if (string.IsNullOrEmpty(actividad.Id)) actividad.Id = Guid.NewGuid().ToString("N");
            if (actividad.Fecha == default) actividad.Fecha = DateTime.Now;

            try
            {
                string carpeta = Carpeta(alias);
                string archivo = Path.Combine(carpeta, $"{actividad.Fecha:yyyy-MM-dd}.ndjson");
                lock (_lock)
                {
                    // The first write of a new day is the moment old days get purged, so purging
                    // costs one directory scan per shop per day. It sits inside the lock, so no
                    // other write or read on this instance runs while files are deleted.
                    if (!File.Exists(archivo)) Purgar(carpeta);
                    // One JSON object per line with a trailing newline; Listar reads it back line
                    // by line and skips any line that does not parse.
                    File.AppendAllText(archivo, JsonSerializer.Serialize(actividad, Json) + "\n");
                }
            }
            catch (IOException ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Tiendanube: no se pudo anotar la actividad de {Alias}", alias);
            }

            // The live notice is sent even when the file write failed, so viewers can see activity
            // that Listar will not return.
            Mandar(alias, new TiendanubeEnVivoDTO { Tipo = "actividad", Actividad = actividad });
            AnotarEnLogs(alias, actividad);
        }

        /// <summary>
        /// Lo que falla, y el pedido que llega, van también a los registros del sitio —
        /// donde todo lo que el sistema sabe de él queda en un solo lugar.
        /// </summary>
        private void AnotarEnLogs(string alias, TiendanubeActividadDTO a)
        {
            string texto = a.Que + ": " + a.Detalle
                + (string.IsNullOrWhiteSpace(a.QueHacer) ? string.Empty : " Qué hacer: " + a.QueHacer);

            // Errors and skipped items always reach the site log. Handled new orders are written
            // only when someone listens for TNPEDIDO.
            if (a.Resultado is TiendanubeResultado.Error or TiendanubeResultado.Omitido)
                _eventos.AnotarDelSistema(alias, "TNERROR", texto, a.Evento, null);
            else if (a.Resultado == TiendanubeResultado.Ok
                     && a.Evento == "order/created"
                     && _eventos.Escuchan(alias, "TNPEDIDO"))
                _eventos.AnotarDelSistema(alias, "TNPEDIDO", texto, a.Recurso, null);
        }

        /// <summary>Le avisa a quien esté mirando que se prendió o se apagó algún switch.</summary>
        public void AvisarEstado(string alias)
        {
            Mandar(alias, new TiendanubeEnVivoDTO { Tipo = "estado" });
        }

        /// <summary>
        /// Da el pase a un trabajo largo: sólo uno por sitio a la vez. Devuelve false si ya
        /// hay uno andando — quien lo pidió lo lee y se queda a un lado.
        /// </summary>
        public bool EmpezarTrabajo(string alias, string que, int total)
        {
            var trabajo = new TiendanubeTrabajoDTO { Que = que, Total = total };
            // TryAdd is the whole lock: one entry per alias, compared case-insensitively. A job
            // that never calls TerminarTrabajo blocks every later job for that shop until the
            // process restarts.
            if (!_trabajos.TryAdd(alias, trabajo)) return false;
            Mandar(alias, new TiendanubeEnVivoDTO { Tipo = "trabajo", Trabajo = trabajo });
            return true;
        }

        /// <summary>El avance del trabajo, que se le va mandando a quien lo mira.</summary>
        public void AvanzarTrabajo(string alias, int hechos)
        {
            if (!_trabajos.TryGetValue(alias, out var trabajo)) return;
            // The same DTO instance is mutated and re-sent, so messages already queued in a
            // viewer's channel show the newest count once they are read.
            trabajo.Hechos = hechos;
            Mandar(alias, new TiendanubeEnVivoDTO { Tipo = "trabajo", Trabajo = trabajo });
        }

        /// <summary>Suelta el candado del trabajo y le avisa el resultado a quien estaba mirando.</summary>
        public void TerminarTrabajo(string alias, string mensaje, bool conFallas)
        {
            // Only the call that actually removes the entry sends the final message, so a second
            // TerminarTrabajo is a no-op.
            if (!_trabajos.TryRemove(alias, out var trabajo)) return;
            trabajo.Terminado = true;
            trabajo.Mensaje = mensaje;
            trabajo.ConFallas = conFallas;
            Mandar(alias, new TiendanubeEnVivoDTO { Tipo = "trabajo", Trabajo = trabajo });
        }

        /// <summary>Si hay un trabajo andando — para la página que acaba de abrirse.</summary>
        public TiendanubeTrabajoDTO? Trabajo(string alias)
            => _trabajos.GetValueOrDefault(alias);

        /// <summary>
        /// Cuándo le cayó el último pedido a este sitio, lo veas o no. No es el "último
        /// registro" — ése sólo existe para lo que se anotó, y un webhook que fue
        /// descartado no se anota.
        /// </summary>
        public void AnotarAviso(string alias)
        {
            // Uses local time, like Fecha in Registrar; the value lives only in memory and is lost
            // on restart.
            _ultimoAviso[alias] = DateTime.Now;
        }

        /// <summary>El último pedido que le llegó a este sitio, o null si ninguno.</summary>
        public DateTime? UltimoAviso(string alias)
            => _ultimoAviso.TryGetValue(alias, out DateTime fecha) ? fecha : null;

        /// <summary>
        /// La actividad de un día, de lo más reciente a lo más viejo. Pueden caber más de tope
        /// eventos en un día; se cuentan todos y se muestran sólo los del tope, para no mandar
        /// una página de un megabyte al navegador.
        /// </summary>
        public TiendanubeActividadListaDTO Listar(string alias, DateTime dia)
        {
            var resultado = new TiendanubeActividadListaDTO();
            // Same folder rule as Carpeta, but without creating the folder, so reading an unknown
            // shop leaves nothing on disk.
            string archivo = Path.Combine(_raiz, NombreSeguro(alias), $"{dia:yyyy-MM-dd}.ndjson");
            if (!File.Exists(archivo)) return resultado;

            string[] lineas;
            try
            {
                // The lock keeps a read from seeing a line half-appended by Registrar on this
                // instance.
                lock (_lock) lineas = File.ReadAllLines(archivo);
            }
            catch (IOException ex)
            {
                Comunes.MyLogger.logger.Error(ex, "Tiendanube: no se pudo leer la actividad de {Alias}", alias);
                return resultado;
            }

            // Walking backwards makes newest first. With 800 valid lines, Total is 800 and Items
            // holds the last 500 written.
            for (int i = lineas.Length - 1; i >= 0; i--)
            {
                TiendanubeActividadDTO? a;
                try { a = JsonSerializer.Deserialize<TiendanubeActividadDTO>(lineas[i], Json); }
                catch (JsonException) { continue; } // una línea cortada no tumba el día completo
                if (a is null) continue;

                resultado.Total++;
                if (a.Resultado == TiendanubeResultado.Error) resultado.Errores++;
                if (resultado.Items.Count < TopeLista) resultado.Items.Add(a);
            }
            return resultado;
        }

        /// <summary>
        /// Abre un espacio nuevo para quien acaba de poner la página a mirar. La lectura del
        /// canal queda de su lado: el emisor lo llena y se olvida; si una pestaña atora su
        /// canal, se lo tiran mientras se siga mirando.
        /// </summary>
        public (Guid Id, ChannelReader<TiendanubeEnVivoDTO> Lector) Abrir(string alias)
        {
            Guid id = Guid.NewGuid();
            // Capacity is 100; when a tab falls behind, the oldest messages are dropped so the
            // writer never waits.
            var canal = Channel.CreateBounded<TiendanubeEnVivoDTO>(
                new BoundedChannelOptions(100)
                {
                    FullMode = BoundedChannelFullMode.DropOldest,
                    SingleReader = true,
                });
            // The per-alias bag is never removed, even after the last viewer closes.
            _oyentes.GetOrAdd(alias, _ => new())[id] = canal;
            return (id, canal.Reader);
        }

        public void Cerrar(string alias, Guid id)
        {
            if (_oyentes.TryGetValue(alias, out var bolsa) && bolsa.TryRemove(id, out var canal))
                canal.Writer.TryComplete();
        }

        private void Mandar(string alias, TiendanubeEnVivoDTO mensaje)
        {
            if (!_oyentes.TryGetValue(alias, out var bolsa)) return;
            foreach (var canal in bolsa.Values)
                canal.Writer.TryWrite(mensaje);
        }
        private string Carpeta(string alias)
        {
            string carpeta = Path.Combine(_raiz, NombreSeguro(alias));
            Directory.CreateDirectory(carpeta);
            return carpeta;
        }

        /// <summary>Se quitan los días que ya no se guardan.</summary>
        private static void Purgar(string carpeta)
        {
            // The cutoff is today minus 30. On the 31st of a month, anything dated before the 1st
            // is deleted, so 31 daily files survive.
            DateTime corte = DateTime.Today.AddDays(-DiasGuardados);
            foreach (string archivo in Directory.GetFiles(carpeta, "*.ndjson"))
            {
                // Files whose names are not exactly yyyy-MM-dd are left alone.
                if (DateTime.TryParseExact(Path.GetFileNameWithoutExtension(archivo), "yyyy-MM-dd",
                        CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime dia) && dia < corte)
                    File.Delete(archivo);
            }
        }

        /// <summary>Las minúsculas son el alias; sólo limpia caracteres raros para carpeta.</summary>
        internal static string NombreSeguro(string texto)
        {
            string s = texto.Trim().ToLowerInvariant();
            foreach (char c in Path.GetInvalidFileNameChars()) s = s.Replace(c, '_');
            // Slash and backslash are replaced again explicitly, because on Linux
            // GetInvalidFileNameChars does not include the backslash. Different aliases can still
            // map to the same folder, for example "a/b" and "a_b".
            return s.Replace('/', '_').Replace('\\', '_');
        }
        #endregion metodos
    }
}
