/*
 * Runs the compaction stage of a cut. It backs up the historical copy and restores it into a newly
 * reserved and registered alias, then backs up production and restores it into a PLAY_ file that
 * the production alias is switched to. It then removes the intermediate historical copy and the
 * working folder, and fills the result with sizes, entry counts and date ranges read through the
 * API. Each stage writes a marker with ctx.Anotar and checks it first, so a rerun skips stages
 * that already finished.
 */
using System.Globalization;
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Playground;
using SabioDbContext;

namespace SabioAPI.Services.Playground.Fabrica
{
    public sealed partial class PlaygroundCorte : IProcesoLargo
    {
        private async Task EjecutarAsync(ContextoPaso ctx, Datos d, CancellationToken ct)
        {
            // Reuses a result left by an earlier attempt and only creates one when none exists.
            PlaygroundCorteResultadoDTO res = ctx.Trabajo.Resultado ??= new PlaygroundCorteResultadoDTO();

            // ----- cuánto pesa el origen -----
            if (long.TryParse(ctx.Dato("tamano_origen_mb"), NumberStyles.Integer, CultureInfo.InvariantCulture, out long v))
                res.TamanoOrigenMb = v;
            else
            {
                // When no size was recorded, it measures the origin's configured database file.
                // Integer division truncates, so 1,572,864 bytes gives 1 MB.
                string archivoOrigen = _empresas.ObtenerConfigPorAlias(d.Origen)?.Database;
                if (archivoOrigen != null && File.Exists(archivoOrigen))
                    res.TamanoOrigenMb = new FileInfo(archivoOrigen).Length / (1024L * 1024L);
            }
            // Only the exact value "1" counts as production. A null or any other value gives
            // false.
            res.OrigenEsProduccion = ctx.Dato("p_es_origen") == "1";

            // ===================================================================
            //  La base histórica
            // ===================================================================
            if (ctx.Dato("alias_h") == null)
            {
                string nombre = $"{d.Nombre} histórica hasta {d.Corte:dd/MM/yyyy}";

                // The reservation is recorded before any restore, so a retry after a later failure
                // reuses the same alias and file instead of reserving again.
                if (ctx.Dato("reserva_h") == null)
                {
                    (string alias, string archivo, string aviso) = await _playground.ReservarBaseAsync(nombre, ct);
                    if (alias == null || archivo == null)
                        throw new InvalidOperationException(aviso ?? "No se pudo reservar el alias de la histórica.");
                    ctx.Anotar("reserva_h", alias + "|" + archivo);
                }

                // partes[0] is the reserved alias and partes[1] is the target file path, in the
                // order they were joined when recorded.
                string[] partes = ctx.Dato("reserva_h").Split('|');
                string fbk = Path.Combine(d.Dir, "historica.fbk");

                ctx.Avance("compactando la histórica (backup)", 10);
                // Clears any backup file left in the working folder by a previous attempt before
                // writing a new one.
                if (File.Exists(fbk)) File.Delete(fbk);
                await PlaygroundFabricaService.RespaldarAsync(d.Servidor, d.ArchivoH, fbk, ct);

                ctx.Avance("compactando la histórica (restore)", 30);
                // The fourth argument reports whether the target file already exists.
                await PlaygroundFabricaService.RestaurarAsync(d.Servidor, fbk, partes[1], File.Exists(partes[1]), false);

                PlaygroundDemoDTO demo = await _playground.RegistrarBaseAsync(
                    partes[0], nombre, partes[1], "corte", d.Nombre, d.Id, "historica", ctx.Trabajo.Creador, ct);
                if (demo == null)
                    throw new InvalidOperationException("No se pudo registrar la histórica.");

                // alias_h is written only after registration succeeds, so a failure anywhere above
                // repeats the whole historical block.
                ctx.Anotar("alias_h", demo.Alias);
            }

            // ===================================================================
            //  La base de producción
            // ===================================================================
            string aliasP = ctx.Dato("alias_p");
            // alias_p must already have been recorded before this step. This method never creates
            // it.
            if (aliasP == null)
                throw new InvalidOperationException("La producción no quedó registrada.");

            // The path comes from the upper-cased alias: alias "ab1" gives PLAY_AB1.FDB inside
            // d.Carpeta.
            string dirP = Path.Combine(d.Carpeta, "PLAY_" + aliasP.ToUpperInvariant() + ".FDB");

            if (ctx.Dato("compactada_p") == null)
            {
                string fbk = Path.Combine(d.Dir, "produccion.fbk");

                ctx.Avance("compactando la producción (backup)", 55);
                if (File.Exists(fbk)) File.Delete(fbk);
                await PlaygroundFabricaService.RespaldarAsync(d.Servidor, d.ArchivoP, fbk, ct);

                ctx.Avance("compactando la producción (restore)", 70);
                await PlaygroundFabricaService.RestaurarAsync(d.Servidor, fbk, dirP, File.Exists(dirP), false);

                // A non-null return is treated as a failure message, which leaves compactada_p
                // unset for the retry.
                string aviso = await _playground.CambiarBaseAsync(aliasP, dirP, ct);
                if (aviso != null) throw new InvalidOperationException(aviso);

                ctx.Anotar("compactada_p", "1");
            }

            // ===================================================================
            //  Copia intermedia de la histórica y carpeta de trabajo
            // ===================================================================
            if (File.Exists(d.ArchivoH))
            {
                // A failed delete does not fail the job. The file is logged and queued for later
                // removal.
                try { await PlaygroundFabricaService.BorrarBaseAsync(d.Servidor, d.ArchivoH); }
                catch (Exception ex)
                {
                    MyLogger.logger.Warning(ex, "Playground: el corte {Trabajo} no pudo borrar su copia de la histórica", d.Id);
                    await PlaygroundService.AnotarParaBorrarAsync(d.ArchivoH);
                }
            }
            // Deletes recursively, which also removes both .fbk backups.
            if (Directory.Exists(d.Dir)) Directory.Delete(d.Dir, true);

            // ===================================================================
            //  Qué quedó, con cuántos asientos cada una
            // ===================================================================
            res.AliasHistorica = ctx.Dato("alias_h");
            res.AliasProduccion = aliasP;

            // The historical size comes from the registered entry's Base name under d.Carpeta. It
            // stays unset if there is no entry or no file.
            string baseH = _playground.Obtener(res.AliasHistorica).Demo?.Base;
            string archH = baseH != null ? Path.Combine(d.Carpeta, baseH) : null;
            if (archH != null && File.Exists(archH))
                res.TamanoHistoricaMb = new FileInfo(archH).Length / (1024L * 1024L);
            if (File.Exists(dirP))
                res.TamanoProduccionMb = new FileInfo(dirP).Length / (1024L * 1024L);

            ctx.Avance("probando que las dos abran por la API", 90);
            // Visits the historical alias first and then production, filling the matching result
            // fields.
            foreach (bool esH in new[] { true, false })
            {
                SabioDbContext.SabioDbContext ctxDb = _dbFactory.CreateDbContext(esH ? res.AliasHistorica : aliasP);
                await using (ctxDb)
                {
                    int n = await ctxDb.Asientos.CountAsync(ct);
                    // Casting to DateTime? makes Min and Max return null on an empty table instead
                    // of throwing, while the count is simply 0.
                    DateTime? min = await ctxDb.Asientos.MinAsync(a => (DateTime?)a.Fecha, ct);
                    DateTime? max = await ctxDb.Asientos.MaxAsync(a => (DateTime?)a.Fecha, ct);

                    if (esH) { res.HistoricaAsientos = n; res.HistoricaDesde = min; res.HistoricaHasta = max; }
                    else { res.ProduccionAsientos = n; res.ProduccionDesde = min; res.ProduccionHasta = max; }
                }
            }

            // Reports 100 with both sizes in MB, formatted with thousands separators and no
            // decimals.
            ctx.Avance($"histórica {res.AliasHistorica} ({res.TamanoHistoricaMb:N0} MB) y producción {aliasP} ({res.TamanoProduccionMb:N0} MB)", 100);
        }
    }
}
