/*
 * Answers two lookups for the agenda: whether a folder has an open follow-up alert, and which
 * client accounts use a mail address. It also closes a user's open follow-ups by mailbox or
 * conversation. The folder check and the close both narrow rows in SQL and then filter in memory.
 * The close picks the user's open follow-ups, marks them done in one bulk update and then notifies
 * that user. The client lookup keeps results in the shared ClientesContacto cache, keyed by
 * company and address, with an expiry time and a size cap.
 */
using System.Collections.Concurrent;
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda
{
    public sealed partial class AgendaService : ServiceErrorBase, IAgendaService
    {
        #region ExisteSeguimientoAbiertoEnCarpetaAsync

        /// <summary>
        /// Indica si la carpeta tiene algún seguimiento abierto: alertas con la
        /// marca de seguimiento cuyo detalle referencia la carpeta ("F":carpeta).
        /// </summary>
        private static async Task<bool> ExisteSeguimientoAbiertoEnCarpetaAsync(int carpeta, global::SabioDbContext.SabioDbContext db)
        {
            var marca = $"\"F\":{carpeta}";
            // The SQL Contains is only a rough filter. For example, "F":12 also matches inside
            // "F":123, so the exact check is done in memory below.
            var detalles = await db.Alertas.AsNoTracking()
                .Where(a => a.Priori == Marca && a.Detall != null && a.Detall.Contains(marca))
                .Select(a => a.Detall)
                .ToListAsync();
            return detalles.Any(d =>
            {
                // Walks every occurrence in the text. With carpeta 12, "F":123 is skipped because
                // the next character is '3', while "F":12} counts because '}' is not a digit.
                var i = d.IndexOf(marca, StringComparison.Ordinal);
                while (i >= 0)
                {
                    var fin = i + marca.Length;
                    if (fin >= d.Length || !char.IsDigit(d[fin]))
                        return true;
                    i = d.IndexOf(marca, fin, StringComparison.Ordinal);
                }
                return false;
            });
        }

        #endregion

        #region CerrarSeguimientosAsync

        /// <summary>
        /// Cierra (Comple = 100, Leido = 2) los seguimientos abiertos del usuario
        /// que pertenecen al buzón o a alguna de las conversaciones indicadas, y
        /// avisa al usuario.
        /// </summary>
        private async Task<IReadOnlyList<AgendaSeguimientoCerrado>> CerrarSeguimientosAsync(
            string buzon, IReadOnlyCollection<string> conversaciones, int usuario, string alias, CancellationToken ct)
        {
            // Returns empty, with no query, when there are no conversations, the user id is not
            // positive or the company is not enabled.
            if (conversaciones.Count == 0 || usuario <= 0
                || !Habilitada(configuration, alias))
                return Array.Empty<AgendaSeguimientoCerrado>();

            try
            {
                var abiertos = await SeguimientosAbiertosAsync(alias, usuario, ct);
                // Keeps only follow-ups whose conversation is the mailbox itself or one of the
                // given conversations.
                abiertos = abiertos
                    .Where(s => s.Conversacion == buzon || conversaciones.Contains(s.Conversacion))
                    .ToList();
                if (abiertos.Count == 0)
                    return Array.Empty<AgendaSeguimientoCerrado>();

                var numeros = abiertos.Select(s => s.Numero).ToList();

                int actualizados;
                await using (var db = dbFactory.CreateDbContext(alias))
                {
                    // Repeats the open test in the update, treating a null Comple as 0, so rows
                    // already at 100 are not counted in actualizados.
                    actualizados = await db.Alertas
                        .Where(a => numeros.Contains(a.Numero) && a.Priori == Marca
                            && (a.Comple ?? 0) < 100)
                        .ExecuteUpdateAsync(u => u
                            .SetProperty(a => a.Comple, (decimal?)100)
                            .SetProperty(a => a.Leido, (short?)2), ct);
                }
                // The user is notified after the update whether or not any row changed.
                Publicar(alias, new[] { usuario });

                // Returns an empty list when no row was updated. Otherwise it returns every
                // follow-up that passed the filter.
                return actualizados == 0
                    ? new List<AgendaSeguimientoCerrado>()
                    : abiertos
                        .Select(s => new AgendaSeguimientoCerrado(s.Numero, s.Titulo, s.Conversacion))
                        .ToList();
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // A cancellation requested through ct propagates. Any other failure is logged as a
                // warning and the result is empty.
                MyLogger.logger.Warning(ex, "Agenda · no se pudieron cerrar los seguimientos del usuario {Usuario} (empresa {Alias})", usuario, alias);
                return Array.Empty<AgendaSeguimientoCerrado>();
            }
        }

        /// <summary>
        /// Public entry point that only reorders the arguments for the private overload.
        /// </summary>
        public Task<IReadOnlyList<AgendaSeguimientoCerrado>> CerrarSeguimientosAsync(string alias, int usuario, string buzon,
            IReadOnlyCollection<string> conversaciones, CancellationToken ct) =>
            CerrarSeguimientosAsync(buzon, conversaciones, usuario, alias, ct);

        #endregion

        #region ClientesRecientesAsync

        /// <summary>
        /// Numint de los clientes (Tipo 1) cuyo Mail contiene la dirección dada.
        /// Caché con caducidad por empresa y dirección + tope de entradas.
        /// </summary>
        private static async Task<List<int>> ClientesRecientesAsync(string dir, string alias,
            global::SabioDbContext.SabioDbContext db, CancellationToken ct)
        {
            // The address is keyed together with the company alias, so the same address is cached
            // separately for each company.
            var clave = $"{alias}|{dir}";
            // An expired entry falls through to a new query and is overwritten below.
            if (ClientesContacto.TryGetValue(clave, out var cacheado) && cacheado.Cuando > DateTime.UtcNow)
                return cacheado.Clientes;

            // Only Mail is lowercased, so dir must already be lowercase to match. At most 10 rows
            // are read.
            var carpetas = await db.Cuentas.AsNoTracking()
                .Where(x => x.Tipo == 1 && x.Mail != null && x.Mail.ToLower().Contains(dir))
                .Select(x => new { x.Numint, x.Mail })
                .Take(10)
                .ToListAsync(ct);
            // Match por igualdad: el filtro SQL es amplio y la dirección exacta se comprueba en memoria.
            // Una empresa con varias direcciones asociadas: se quedan solo los
            // 3 primeros, y feos a callar.
            var resultado = carpetas
                .Where(x => x.Mail!.ToLower()
                    .Split(new[] { ';', ',', ' ' }, StringSplitOptions.RemoveEmptyEntries)
                    .Contains(dir))
                .Select(x => x.Numint).Distinct().Take(3).ToList();

            // Over the cap, expired entries are removed first. If the cache is still too large, it
            // is cleared entirely.
            if (ClientesContacto.Count > MaxClientesContactoEnMemoria)
            {
                var ahora = DateTime.UtcNow;
                foreach (var caducada in ClientesContacto.Where(kv => kv.Value.Cuando <= ahora).ToList())
                    ClientesContacto.TryRemove(caducada);
                if (ClientesContacto.Count > MaxClientesContactoEnMemoria)
                    ClientesContacto.Clear();
            }
            // Empty results are cached as well, so an address with no clients is not queried again
            // until the entry expires.
            ClientesContacto[clave] = (resultado, DateTime.UtcNow.Add(VidaClientesContacto));
            return resultado;
        }

        #endregion
    }
}
