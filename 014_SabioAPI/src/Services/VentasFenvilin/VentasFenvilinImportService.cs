/*
 * Imports daily sales text files from an FTP folder into the database, writing one non-accounting
 * movement with detail lines per mapped account and date. ImportarAsync opens one context for the
 * configured alias, makes sure the comprobante type exists, then lists, filters and downloads the
 * files and parses each one with ParsearArchivo. ProcesarArchivoAsync groups the parsed rows,
 * resolves each branch through CargarMapasAsync and writes each group with GrabarDinAsync in its
 * own transaction, creating missing articles and classifications along the way. The outcome of
 * each file decides how it is renamed on the server, so files already marked are skipped on later
 * runs. Counts and notices build up in a single result object shared by every step.
 */
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using Comunes;
using Comunes.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SabioAPI.Interfaces;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.VentasFenvilin;
using SabioDbContext;

namespace SabioAPI.Services.VentasFenvilin;

/// <summary>
/// Stateless between runs apart from the injected factory and sequence service, so everything a run
/// needs is loaded again on each call to ImportarAsync.
/// </summary>
public class VentasFenvilinImportService : ServiceErrorBase, IVentasFenvilinImportService
{
    /// <summary>
    /// Used by ParsearImporte for comma-decimal amounts, where '.' groups thousands and ',' marks
    /// decimals, so "1.234,56" reads as 1234.56.
    /// </summary>
    private static readonly CultureInfo CulturaAr = CultureInfo.GetCultureInfo("es-AR");

    private ISabioDbContextFactory _dbFactory;
    private IPkSequenceService _pkSequence;

    /// <summary>
    /// Parameter rows whose Codigo starts with this prefix are read by CargarMapasAsync as the
    /// branch-to-account map.
    /// </summary>
    private const string PrefijoMapa = "VTADINO";
    /// <summary>
    /// Both rename prefixes are also rejected by EsArchivoImportable, which is what keeps a marked
    /// file from being imported twice.
    /// </summary>
    private const string PrefijoCargado = "CARGADO_";
    private const string PrefijoParcial = "CARGA_PARCIAL_";
    /// <summary>
    /// Code of the existing comprobante and menu entry used as a template by
    /// AsegurarComprobanteDinAsync.
    /// </summary>
    private const string OrigenPed = "PED";

    public VentasFenvilinImportService(ISabioDbContextFactory dbFactory, IPkSequenceService pkSequence)
    {
        _dbFactory = dbFactory;
        _pkSequence = pkSequence;
    }

    /// <summary>
    /// Configuration errors return through Fallar before any FTP or database work. Cancellation
    /// propagates; any other exception is logged and turned into a generic 500 error, but the
    /// counts gathered before it stay in the returned result.
    /// </summary>
    public async Task<VentasFenvilinImportResultDTO> ImportarAsync(ScheduledJobItemConfig config, CancellationToken cancellationToken)
    {
        var r = new VentasFenvilinImportResultDTO();
        // The trimmed, lowercased alias selects which database the factory connects to.
        var alias = (config.Alias ?? "").Trim().ToLowerInvariant();
        if (string.IsNullOrEmpty(alias))
            return Fallar(r, "Falta Settings:ScheduledJobs:Jobs:VentasFenvilin:Alias.");
        if (string.IsNullOrWhiteSpace(config.FtpHost) || string.IsNullOrWhiteSpace(config.FtpUser))
            return Fallar(r, "Faltan host o usuario FTP del job VentasFenvilin.");

        // A blank setting falls back to "DIN"; otherwise " din " becomes "DIN", so lookups always
        // use the uppercase code.
        var compro = string.IsNullOrWhiteSpace(config.Comprobante) ? "DIN" : config.Comprobante.Trim().ToUpperInvariant();

        try
        {
            // One context serves every file of the run; ProcesarArchivoAsync clears its tracker
            // after a failed group so the failure does not leak into the next one.
            await using SabioDbContext.SabioDbContext db = _dbFactory.CreateDbContext(alias);

            // Runs before any file is read so that every movement written later refers to a
            // comprobante that already exists.
            await AsegurarComprobanteDinAsync(db, compro, cancellationToken);

            var nombres = await VentasFenvilinFtpClient.ListarAsync(config, cancellationToken);
            // Names that differ only in case are treated as one file and only the first listed is
            // processed.
            var archivos = nombres.Where(n => EsArchivoImportable(n)).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            r.ArchivosVistos = archivos.Count;

            foreach (var archivo in archivos)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var texto = await VentasFenvilinFtpClient.DescargarAsync(config, archivo, cancellationToken);
                var lineas = ParsearArchivo(texto);
                // A file with no usable rows is counted as omitted and left with its name
                // unchanged, so it is listed again on the next run.
                if (lineas.Count == 0)
                {
                    r.ArchivosOmitidos++;
                    r.Avisos.Add(archivo + ": sin filas de venta.");
                    continue;
                }

                // Snapshots of the shared counters, used to report in the log only the vouchers
                // this file added.
                var okAntes = r.ComprobantesOk;
                var yaAntes = r.ComprobantesYaExistian;
                var cierre = await ProcesarArchivoAsync(db, compro, archivo, lineas, r, cancellationToken);
                r.Avisos.AddRange(cierre.Avisos);

                if (cierre.Estado == CierreArchivo.Completo)
                {
                    // A failed rename only adds a notice and the file still counts as imported; on
                    // the next run its groups are found by the existence check and counted as
                    // already existing.
                    await RenombrarMarcaAsync(config, archivo, PrefijoCargado + archivo, r, "importado", cancellationToken);
                    r.ArchivosImportados++;
                    continue;
                }

                if (cierre.Estado == CierreArchivo.Parcial)
                {
                    var destino = PrefijoParcial + archivo;
                    // Built from the original name, so "VtasCarniceria01.txt" gets the log
                    // "CARGA_PARCIAL_VtasCarniceria01.log.txt".
                    var logNombre = NombreLog(archivo);
                    var renombro = await RenombrarMarcaAsync(
                        config, archivo, destino, r, "carga parcial", cancellationToken);

                    // Counts are deltas: with 5 vouchers saved before this file and 8 after, the
                    // log reports 3 new.
                    var log = ArmarLog(archivo, renombro ? destino : archivo + " (no se pudo renombrar a " + destino + ")",
                        r.ComprobantesOk - okAntes, r.ComprobantesYaExistian - yaAntes, cierre.Fallos);
                    // A failed log upload is logged and reported as a notice but does not stop the
                    // remaining files.
                    try
                    {
                        await VentasFenvilinFtpClient.SubirAsync(config, logNombre, log, cancellationToken);
                    }
                    catch (Exception exLog)
                    {
                        MyLogger.logger.Warning(exLog, "VentasFenvilin: no se pudo subir el log {Log}", logNombre);
                        r.Avisos.Add(archivo + ": carga parcial, pero no se pudo subir " + logNombre + ".");
                    }

                    // The failure case already has its notice from RenombrarMarcaAsync, so only a
                    // successful rename adds this one.
                    if (renombro)
                        r.Avisos.Add($"{archivo}: carga parcial. Quedó como {destino}. Detalle en {logNombre}.");
                    r.ArchivosParciales++;
                    continue;
                }

                // Pendiente: hubo fallos y no se grabó nada nuevo.
                r.ArchivosOmitidos++;
            }

            return r;
        }
        catch (OperationCanceledException)
        {
            // Rethrown on its own so that a cancelled run is not reported as a failed import.
            throw;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "VentasFenvilin: error importando");
            r.Success = false;
            r.Error = CreateGenericError("No se pudieron importar las ventas de carnicería.", ex, 500);
            return r;
        }
    }

    /// <summary>
    /// Accepts only bare names (no '/' or '\'), ending in ".txt" but not ".log.txt", containing
    /// "VtasCarniceria" and without either marker prefix; "VtasCarniceria_x.txt" passes,
    /// "CARGADO_VtasCarniceria_x.txt" does not.
    /// </summary>
    private static bool EsArchivoImportable(string nombre)
    {
        if (string.IsNullOrWhiteSpace(nombre)) return false;
        if (nombre.Contains('/') || nombre.Contains('\\')) return false;
        if (nombre.StartsWith(PrefijoCargado, StringComparison.OrdinalIgnoreCase)) return false;
        if (nombre.StartsWith(PrefijoParcial, StringComparison.OrdinalIgnoreCase)) return false;
        // Checked before the ".txt" test because every log name also ends in ".txt".
        if (nombre.EndsWith(".log.txt", StringComparison.OrdinalIgnoreCase)) return false;
        if (!nombre.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)) return false;
        return nombre.Contains("VtasCarniceria", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Drops a trailing ".txt" (four characters) before adding the suffix, so the log never ends in
    /// ".txt.log.txt".
    /// </summary>
    private static string NombreLog(string archivo)
    {
        var basePath = archivo.EndsWith(".txt", StringComparison.OrdinalIgnoreCase)
            ? archivo[..^4] : archivo;
        return PrefijoParcial + basePath + ".log.txt";
    }

    /// <summary>
    /// A fixed header with the counts, then one line per failed row or group, joined with the
    /// server's newline; the run time comes from the server clock.
    /// </summary>
    private static string ArmarLog(string archivo, string destino, int nuevos, int ya, List<string> fallos)
    {
        var lineas = new List<string>
        {
            "Archivo: " + archivo,
            $"Corrida: {DateTime.Now:dd/MM/yyyy HH:mm}",
            "Resultado: carga parcial. Marca: " + destino + ".",
            $"Comprobantes nuevos: {nuevos}",
            $"Comprobantes que ya existían: {ya}",
            "",
            "Filas que no se importaron:"
        };
        lineas.AddRange(fallos);
        return string.Join(Environment.NewLine, lineas);
    }

    /// <summary>
    /// Returns false instead of throwing, so callers can choose the log text and the notice from
    /// the result.
    /// </summary>
    private static async Task<bool> RenombrarMarcaAsync(ScheduledJobItemConfig config,
        string archivo, string destino, VentasFenvilinImportResultDTO r,
        string motivo, CancellationToken ct)
    {
        try
        {
            await VentasFenvilinFtpClient.RenombrarAsync(config, archivo, destino, ct);
            return true;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "VentasFenvilin: no se pudo renombrar {Archivo} a {Destino}", archivo, destino);
            r.Avisos.Add($"{archivo}: {motivo}, pero no se pudo renombrar a {destino}.");
            return false;
        }
    }

    /// <summary>
    /// Maps and article defaults are reloaded for each file. The result is Completo when nothing
    /// failed (including a file whose groups all existed or held only zero quantities), Parcial
    /// when something failed but at least one group was saved or already existed, and Pendiente
    /// when everything attempted failed.
    /// </summary>
    private async Task<CierreImportacion> ProcesarArchivoAsync(
        SabioDbContext.SabioDbContext db,
        string compro,
        string archivo,
        List<LineaTxt> lineas,
        VentasFenvilinImportResultDTO r,
        CancellationToken ct)
    {
        var avisos = new List<string>();
        var fallos = new List<string>();
        var mapas = await CargarMapasAsync(db, ct);
        var defaults = await CargarDefaultsArticuloAsync(db, ct);

        bool huboFallo = false;
        bool huboOk = false;

        // The branch part of the key is normalized, so "Centro" and " centro" end up in the same
        // group and use the same map entry.
        foreach (var grupo in lineas.GroupBy(l => (l.Fecha, Normalizar(l.Sucursal))))
        {
            ct.ThrowIfCancellationRequested();
            // The text shown in messages comes from the first row of the group, as written in the
            // file.
            var sucursal = string.IsNullOrWhiteSpace(grupo.First().Sucursal) ? "(sin sucursal)" : grupo.First().Sucursal.Trim();

            // Without a map the whole group fails, and every row is written to the failure list so
            // the log shows exactly what was left out.
            if (!mapas.TryGetValue(grupo.Key.Item2, out var mapa))
            {
                huboFallo = true;
                avisos.Add($"{archivo}: sucursal {sucursal} sin mapa ({grupo.Count()} filas).");
                foreach (var z in grupo)
                    fallos.Add($"{z.Fecha:yyyyMMdd} | {sucursal} | {z.Codigo} | {z.Descri} | sin mapa en Configuración Ventas");
                continue;
            }

            var fecha = grupo.Key.Item1;
            // Only one movement per comprobante, account and day is allowed, which makes
            // re-running a partial file safe; two branches mapped to the same account on the same
            // date therefore produce one movement, and the second counts as already existing.
            var ya = await db.Movnocontables.AsNoTracking().AnyAsync(
                m => m.Compro == compro && m.Ctacte == mapa.Cuenta && m.Fecha.HasValue && m.Fecha.Value.Date == fecha,
                ct);
            if (ya)
            {
                r.ComprobantesYaExistian++;
                huboOk = true;
                continue;
            }

            // Rows with zero quantity, including amounts that could not be parsed, are dropped; a
            // group left empty counts as neither success nor failure.
            var filas = grupo.Where(l => l.Cantidad != 0).ToList();
            if (filas.Count == 0)
                continue;

            try
            {
                await GrabarDinAsync(db, compro, mapa, fecha, filas, defaults, r, ct);
                r.ComprobantesOk++;
                huboOk = true;
            }
            catch (OperationCanceledException) { throw; }
            catch (Exception ex)
            {
                huboFallo = true;
                // The failed transaction was not committed, and clearing the tracker keeps its
                // unsaved header, details or articles from being written by the next group's
                // SaveChangesAsync.
                db.ChangeTracker.Clear();
                MyLogger.logger.Error(ex, "VentasFenvilin: no se pudo grabar {Archivo} sucursal {Sucursal} {Fecha}", archivo, sucursal, fecha);
                avisos.Add($"{archivo}: no se pudo grabar {sucursal} del {fecha:dd/MM/yyyy}.");
                // The exception message is cut to 200 characters to keep each log line short.
                fallos.Add($"{fecha:yyyyMMdd} | {sucursal} | comprobante | {Truncar(ex.Message, 200)}");
            }
        }

        var estado = !huboFallo ? CierreArchivo.Completo : huboOk ? CierreArchivo.Parcial : CierreArchivo.Pendiente;
        return new CierreImportacion(estado, avisos, fallos);
    }

    /// <summary>
    /// The execution strategy may run the whole delegate again on transient errors, so the sequence
    /// number, header and details are all created inside it with a fresh transaction each time. The
    /// header is saved first and updated with its totals at the end; both saves are committed
    /// together.
    /// </summary>
    private async Task GrabarDinAsync(
        SabioDbContext.SabioDbContext db, string compro,
        MapaSucursal mapa, DateTime fecha, List<LineaTxt> filas,
        ArticuloDefaults defaults,
        VentasFenvilinImportResultDTO r, CancellationToken ct)
    {
        var strategy = db.Database.CreateExecutionStrategy();
        await strategy.ExecuteAsync(async () =>
        {
            await using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(ct);

            int numint = await _pkSequence.GetNextAsync<MovnocontablesModel>(db, ct);
            // The last five digits of the account, zero-padded, followed by the eight date digits:
            // account 1234567 gives "34567" and account 42 gives "00042" before the date.
            var nrocom = $"{Math.Abs(mapa.Cuenta % 100000):D5}{fecha:yyyyMMdd}";

            // Two VAT buckets, each holding a rate, its net and its tax, filled by
            // AcumularTotales.
            decimal neto1 = 0, iva1 = 0, neto2 = 0, iva2 = 0, alicu1 = 0, alicu2 = 0;
            decimal canti1 = 0;

            var mov = new MovnocontablesModel
            {
                Numint = numint,
                Compro = compro,
                Nrocom = nrocom,
                Fecha = fecha,
                Fecven = fecha,
                Ctacte = mapa.Cuenta,
                Moneda = 1,
                Tasa = 1,
                Unineg = 1,
                Observ = $"Importado ventas carnicería {mapa.NombreArchivo} {fecha:dd/MM/yyyy}",
                Forpag = 2,
                Lispre = 1,
                Factor = 0,
                Vended = mapa.Vended > 0 ? mapa.Vended : (short)1,
                Respon = defaults.Respon,
                Deposi = defaults.Deposi,
                Depori = defaults.Deposi,
                Estado = 1,
                Numori = 0,
                Impint = 0,
                Hora = DateTime.Now.TimeOfDay,
                Fecing = fecha,
            };
            // Saved straight away, inside the transaction, before any detail line is added.
            db.Movnocontables.Add(mov);
            await db.SaveChangesAsync(ct);

            // Line order starts at 1 and follows the order of the rows in the file.
            short orden = 1;
            foreach (var fila in filas)
            {
                // The code is cut to 20 characters, and the same cut code is used for the article
                // lookup and the detail line so the two always match.
                var codigoArt = fila.Codigo.Length > 20 ? fila.Codigo[..20] : fila.Codigo;
                await AsegurarArticuloAsync(db, codigoArt, fila, defaults, r, ct);

                // Unit price is the net sale divided by quantity: 2 units with 300 net give 150
                // each, neto 300, and at 21% VAT 63 of tax.
                var preuni = fila.Cantidad == 0 ? 0 : fila.VentaSinIva / fila.Cantidad;
                var neto = preuni * fila.Cantidad;
                var ivaMonto = neto * (fila.Iva / 100m);
                AcumularTotales(fila.Iva, neto, ivaMonto, ref neto1, ref iva1, ref neto2, ref iva2, ref alicu1, ref alicu2);
                canti1 += fila.Cantidad;

                // Every detail line takes its own sequence number, which is also stored in Ctrcom.
                int numintDet = await _pkSequence.GetNextAsync<DetmovnoconartModel>(db, ct);
                db.Detmovnoconart.Add(new DetmovnoconartModel
                {
                    Numint = numintDet,
                    Numero = numint,
                    Orden = orden,
                    Cantid = fila.Cantidad,
                    Codart = codigoArt,
                    Descri = fila.Descri,
                    Preuni = preuni,
                    Iva = fila.Iva,
                    Descue = 0,
                    Cencos = 1,
                    Lispre = 1,
                    Presen = 1,
                    Ctrcom = numintDet,
                    Ubicar = defaults.Ubicac > 0 ? defaults.Ubicac : 1,
                    Nrodes = Truncar(fila.Proveedor, 100),
                    Tara = 0,
                    Eshijo = false,
                    Gtacom = 0,
                    Gtavta = 0,
                    Tranid = 0,
                    Comisi = 0,
                    Prepar = 0,
                    Priori = 0,
                    Ajuste = 0,
                    Valadi = 0,
                    Noimpr = 0,
                    Numpad = 0,
                    Estado = 0,
                    Usuari = 0,
                    Canhis = 0,
                    Afestk = 0,
                    Deposi = defaults.Deposi,
                    Fecstk = fecha,
                    Cprstk = -1,
                    Descpr = 0,
                });
                orden++;
            }

            // Totals are set only after every line has been added, so the second save writes the
            // header totals and the details in the same commit.
            mov.Neto1 = neto1;
            mov.Iva1 = iva1;
            mov.Alicu1 = alicu1;
            mov.Neto2 = neto2;
            mov.Iva2 = iva2;
            mov.Alicu2 = alicu2;
            // Total adds both nets and both VAT amounts, for example 300 + 63 with an empty second
            // bucket gives 363.
            mov.Total = neto1 + iva1 + neto2 + iva2;
            mov.Canti1 = canti1;
            mov.Nograb = 0;
            mov.Descue = 0;

            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
        });
    }

    /// <summary>
    /// The first rate seen claims bucket 1, and later rows with that rate add to it. Any other rate
    /// goes to bucket 2, whose rate holds the last one written: rates 21, 10.5, 21 put both 21 rows
    /// in bucket 1 and the 10.5 row in bucket 2. While alicu1 is still 0, any row claims bucket 1.
    /// </summary>
    private static void AcumularTotales(decimal iva, decimal neto, decimal ivaMonto,
        ref decimal neto1, ref decimal iva1, ref decimal neto2, ref decimal iva2,
        ref decimal alicu1, ref decimal alicu2)
    {
        if (alicu1 == 0 || iva == alicu1)
        {
            alicu1 = iva;
            neto1 += neto;
            iva1 += ivaMonto;
            return;
        }
        alicu2 = iva;
        neto2 += neto;
        iva2 += ivaMonto;
    }

    /// <summary>
    /// Existing articles are left untouched. A new one is saved right away, so later rows with the
    /// same code find it, and since this runs inside GrabarDinAsync's transaction a failed group
    /// also rolls back the articles it created.
    /// </summary>
    private static async Task AsegurarArticuloAsync(SabioDbContext.SabioDbContext db, string codigo,
        LineaTxt fila, ArticuloDefaults defaults, VentasFenvilinImportResultDTO r, CancellationToken ct)
    {
        var existe = await db.Articulos.AsNoTracking().AnyAsync(a => a.Codigo == codigo, ct);
        if (existe)
            return;

        // The rubro is resolved before the subrubro because subrubros are searched only within
        // their rubro.
        var tippro = await ResolverTipoProductoAsync(db, fila.Familia, ct);
        var rubro = await ResolverRubroAsync(db, fila.Grupo, ct);
        var subrubro = await ResolverSubrubroAsync(db, fila.SubGrupo, rubro, ct);

        db.Articulos.Add(new ArticulosModel
        {
            Codigo = codigo,
            Descri = Truncar(string.IsNullOrWhiteSpace(fila.Descri) ? codigo : fila.Descri, 250),
            Subrub = subrubro,
            Tippro = tippro,
            Iva = fila.Iva,
            Modelo = defaults.Modelo,
            Perfil = defaults.Perfil,
            Unidad = defaults.Unidad,
            Tipmov = defaults.Tipmov,
            Ubicac = defaults.Ubicac,
            Presen = defaults.Presen,
            Moneda = 1,
            Muestk = false,
            Muelis = true,
            Fecalt = DateTime.Today,
            Fecmod = DateTime.Today,
            Cantid = 1,
        });
        await db.SaveChangesAsync(ct);
        r.ArticulosAlta++;
    }

    /// <summary>
    /// Matches on the normalized name against the whole table; a blank name means "CARNICERIA".
    /// When nothing matches, the new number is the highest plus one (highest 7 gives 8, an empty
    /// table gives 1), and the name is cut to 40 characters.
    /// </summary>
    private static async Task<short> ResolverTipoProductoAsync(SabioDbContext.SabioDbContext db, string nombre, CancellationToken ct)
    {
        var display = string.IsNullOrWhiteSpace(nombre) ? "CARNICERIA" : nombre.Trim();
        var clave = Normalizar(display);

        var tipos = await db.Tipo_Producto.AsNoTracking().ToListAsync(ct);
        var existente = tipos.FirstOrDefault(t => Normalizar(t.Nombre) == clave);
        if (existente != null) return existente.Numero;

        short next = (short)((await db.Tipo_Producto.MaxAsync(t => (int?)t.Numero, ct) ?? 0) + 1);
        var nuevo = new Tipo_ProductoModel { Numero = next, Nombre = Truncar(display, 40) };
        db.Tipo_Producto.Add(nuevo);
        await db.SaveChangesAsync(ct);
        return next;
    }

    /// <summary>
    /// Same lookup and numbering as for product types, with a blank name also meaning "CARNICERIA"
    /// and each new rubro created in business unit 1.
    /// </summary>
    private static async Task<short> ResolverRubroAsync(SabioDbContext.SabioDbContext db, string nombre, CancellationToken ct)
    {
        var display = string.IsNullOrWhiteSpace(nombre) ? "CARNICERIA" : nombre.Trim();
        var clave = Normalizar(display);

        var rubros = await db.Rubros_Art.AsNoTracking().ToListAsync(ct);
        var existente = rubros.FirstOrDefault(t => Normalizar(t.Nombre) == clave);
        if (existente != null) return existente.Numero;

        short next = (short)((await db.Rubros_Art.MaxAsync(t => (int?)t.Numero, ct) ?? 0) + 1);
        db.Rubros_Art.Add(new Rubros_ArtModel { Numero = next, Nombre = Truncar(display, 40), Unineg = 1 });
        await db.SaveChangesAsync(ct);
        return next;
    }

    /// <summary>
    /// The name match is limited to the given rubro, but the new number is the highest across all
    /// subrubros plus one; a blank name means "GENERAL".
    /// </summary>
    private static async Task<short> ResolverSubrubroAsync(SabioDbContext.SabioDbContext db, string nombre, short rubro, CancellationToken ct)
    {
        var display = string.IsNullOrWhiteSpace(nombre) ? "GENERAL" : nombre.Trim();
        var clave = Normalizar(display);

        var subrubros = await db.Subrubros_Art.AsNoTracking().ToListAsync(ct);
        var existente = subrubros.FirstOrDefault(t => t.Rubro == rubro && Normalizar(t.Nombre) == clave);
        if (existente != null) return existente.Numero;

        short next = (short)((await db.Subrubros_Art.MaxAsync(t => (int?)t.Numero, ct) ?? 0) + 1);
        db.Subrubros_Art.Add(new Subrubros_ArtModel { Numero = next, Nombre = Truncar(display, 40), Rubro = rubro, Comput = true });
        await db.SaveChangesAsync(ct);
        return next;
    }

    // Alta del comprobante "Venta Fenvilin" si no existe: copia la configuracion de PED cuando esta disponible
    // y da de alta su accion en el arbol si falta.
    private static async Task AsegurarComprobanteDinAsync(SabioDbContext.SabioDbContext db, string compro, CancellationToken ct)
    {
        // When the comprobante already exists nothing else is checked, not even the talonarios or
        // the menu entry.
        bool ok = await db.Comprobantes.AsNoTracking().AnyAsync(c => c.Codigo == compro, ct);
        if (!ok)
        {
            var origen = await db.Comprobantes.AsNoTracking().FirstOrDefaultAsync(c => c.Codigo == OrigenPed, ct);
            if (origen != null)
            {
                // Most settings are copied from the template, but stock impact is always off and
                // the target table is always MOVNOCONTABLES, where GrabarDinAsync writes.
                db.Comprobantes.Add(new ComprobantesModel
                {
                    Codigo = compro,
                    Descri = "Venta Fenvilin",
                    Tipo = origen.Tipo,
                    Afesal = origen.Afesal,
                    Signo = origen.Signo,
                    Afestk = false,
                    Sigstk = origen.Sigstk,
                    Etique = compro,
                    Titulo = "Venta Fenvilin",
                    Captio = origen.Captio,
                    Label = "Venta Fenvilin",
                    Libiva = origen.Libiva,
                    Deducc = origen.Deducc,
                    Tipcue = origen.Tipcue,
                    Detall = origen.Detall,
                    Aplica = origen.Aplica,
                    Forpag = origen.Forpag,
                    Compor = origen.Compor,
                    Obser1 = origen.Obser1,
                    Obser2 = origen.Obser2,
                    Obser3 = origen.Obser3,
                    Percep = origen.Percep,
                    Retenc = origen.Retenc,
                    Tipnum = origen.Tipnum,
                    Letra = origen.Letra,
                    Contra = origen.Contra,
                    Tabla = "MOVNOCONTABLES",
                    Estilo = origen.Estilo,
                    Cprstk = origen.Cprstk,
                    Sigcpr = origen.Sigcpr,
                    Presup = origen.Presup,
                    Aferea = origen.Aferea,
                    Sigrea = origen.Sigrea,
                    Descpr = origen.Descpr,
                });

                // Hereda los talonarios del origen.
                var talones = await db.Comproxtal.AsNoTracking().Where(x => x.Compro == OrigenPed).ToListAsync(ct);
                // Each talonario of the template gets a matching row for the new code, with the
                // same talonario and letter.
                foreach (var t in talones)
                    db.Comproxtal.Add(new ComproxtalModel { Compro = compro, Talona = t.Talona, Letra = t.Letra });
            }
            else
            {
                // Sin PED de donde copiar: valores fijos.
                db.Comprobantes.Add(new ComprobantesModel
                {
                    Codigo = compro,
                    Descri = "Venta Fenvilin",
                    Tipo = 1,
                    Afesal = false,
                    Signo = "+",
                    Afestk = false,
                    Sigstk = "+",
                    Etique = compro,
                    Titulo = "Venta Fenvilin",
                    Label = "Venta Fenvilin",
                    Libiva = 3,
                    Deducc = 0,
                    Tipcue = 1,
                    Detall = 1,
                    Aplica = 1,
                    Forpag = 1,
                    Tipnum = 1,
                    Tabla = "MOVNOCONTABLES",
                    Compor = "",
                });
            }

            // Accion de menu del comprobante, tomada de CNOCON-PED cuando existe.
            var ucDin = "CNOCON-" + compro;
            // The menu entry is checked on its own, so it is also created when only the
            // comprobante is new; missing template values fall back to the literals below.
            bool ucOk = await db.Usecase.AsNoTracking().AnyAsync(u => u.Codigo == ucDin, ct);
            if (!ucOk)
            {
                var ucOrigen = await db.Usecase.AsNoTracking().FirstOrDefaultAsync(u => u.Codigo == "CNOCON-PED", ct);
                db.Usecase.Add(new UsecaseModel
                {
                    Codigo = ucDin,
                    Descri = "Venta Fenvilin",
                    Bloque = ucOrigen?.Bloque ?? false,
                    Rama = ucOrigen?.Rama ?? "GestionPedidos",
                    Label = "Venta Fenvilin",
                    Esnodo = true,
                    Nodo = ucDin,
                    Formul = "NoCon",
                    Parame = ucOrigen?.Parame,
                    Oculta = true,
                });
            }

            // A single save writes the comprobante, its talonarios and the menu entry together.
            await db.SaveChangesAsync(ct);
        }
    }

    /// <summary>
    /// Keys are normalized branch names from Texto1 and values carry the account from Numer1; rows
    /// with a blank name or a non-positive account are skipped, and a repeated name keeps the last
    /// row read.
    /// </summary>
    private static async Task<Dictionary<string, MapaSucursal>> CargarMapasAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        var parametros = await db.Parametros.AsNoTracking()
            .Where(p => p.Codigo.StartsWith(PrefijoMapa))
            .ToListAsync(ct);

        var vendedores = await db.Cuentas.AsNoTracking()
            .Select(c => new { c.Numint, c.Vended })
            .ToListAsync(ct);
        var vendPorCuenta = vendedores.ToDictionary(c => c.Numint, c => c.Vended);

        var mapas = new Dictionary<string, MapaSucursal>(StringComparer.OrdinalIgnoreCase);
        foreach (var p in parametros)
        {
            var nombre = (p.Texto1 ?? "").Trim();
            if (string.IsNullOrEmpty(nombre))
                continue;
            int cta = (int)(p.Numer1 ?? 0);
            if (cta <= 0)
                continue;
            // An account with no entry in Cuentas leaves the seller at 0, which GrabarDinAsync
            // later replaces with seller 1.
            vendPorCuenta.TryGetValue(cta, out var vend);
            mapas[Normalizar(nombre)] = new MapaSucursal(nombre, cta, vend);
        }

        return mapas;
    }

    // Valores tomados del primer articulo como plantilla, con respaldo fijo cuando no los hay.
    private static async Task<ArticuloDefaults> CargarDefaultsArticuloAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        var plantilla = await db.Articulos.AsNoTracking()
            .Select(a => new { a.Modelo, a.Perfil, a.Unidad, a.Tipmov, a.Ubicac, a.Presen })
            .FirstOrDefaultAsync(ct);

        // The lowest deposit number is used, or 0 when there is none, which the fallback below
        // turns into 1.
        var deposito = await db.Depositos.AsNoTracking().OrderBy(d => d.Numero).Select(d => d.Numero).FirstOrDefaultAsync(ct);
        // A root user is preferred; otherwise any user is taken, and 0 means the table is empty.
        var respon = await db.Usuarios.AsNoTracking().Where(u => u.Esroot == true).Select(u => u.Numero).FirstOrDefaultAsync(ct);
        if (respon == 0)
            respon = await db.Usuarios.AsNoTracking().Select(u => u.Numero).FirstOrDefaultAsync(ct);

        // Each value from the template article is used only when it is positive; a missing
        // template or a zero or negative value takes the fixed fallback.
        return new ArticuloDefaults(
            Modelo: plantilla?.Modelo > 0 ? plantilla.Modelo : 1,
            Perfil: plantilla?.Perfil > 0 ? plantilla.Perfil : (short)4,
            Unidad: plantilla?.Unidad > 0 ? plantilla.Unidad : (short)1,
            Tipmov: plantilla?.Tipmov > 0 ? plantilla.Tipmov : (short)1,
            Ubicac: plantilla?.Ubicac > 0 ? plantilla.Ubicac : 1,
            Presen: plantilla?.Presen > 0 ? plantilla.Presen : (short)1,
            Deposi: deposito > 0 ? deposito : (short)1,
            Respon: respon > 0 ? respon : (short)1);
    }

    /// <summary>
    /// Lines are split on CR or LF with empty ones dropped, and fields on '|'. Twelve or more
    /// fields use the long layout (date, branch, family, group, subgroup, code, description, VAT,
    /// quantity, net sale, supplier); seven to eleven use the short one with no classifications.
    /// Rows with a bad date or a blank code are skipped.
    /// </summary>
    internal static List<LineaTxt> ParsearArchivo(string texto)
    {
        var lineas = new List<LineaTxt>();
        var filas = texto.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
        foreach (var fila in filas)
        {
            var campos = fila.Split('|');
            // Rows with fewer than 7 fields are skipped. A header row is known by "Fecha" in the
            // first field.
            if (campos.Length < 7)
                continue;
            if (string.Equals(campos[0].Trim(), "Fecha", StringComparison.OrdinalIgnoreCase))
                continue;

            // Con 12 o mas campos el layout trae familia, grupo y subgrupo despues de la sucursal.
            string sucursal, familia, grupo, subGrupo, codigo, descri, ivaRaw, cantidadRaw, ventaRaw, proveedor;
            if (campos.Length >= 12)
            {
                sucursal = campos[1]; familia = campos[2]; grupo = campos[3]; subGrupo = campos[4];
                codigo = campos[5]; descri = campos[6]; ivaRaw = campos[7];
                cantidadRaw = campos[8]; ventaRaw = campos[9]; proveedor = campos[10];
            }
            else
            {
                // In the short layout the supplier is an optional eighth field, and any fields
                // after it are ignored.
                sucursal = campos[1]; familia = ""; grupo = ""; subGrupo = "";
                codigo = campos[2]; descri = campos[3]; ivaRaw = campos[4];
                cantidadRaw = campos[5]; ventaRaw = campos[6];
                proveedor = campos.Length > 7 ? campos[7] : "";
            }
            // The date is checked only after the layout is chosen, so a data row that has a
            // header-like field count but an invalid date is dropped here.
            if (!TryFecha(campos[0], out var fecha))
                continue;

            var codigoLimpio = codigo.Trim();
            if (codigoLimpio.Length == 0)
                continue;

            lineas.Add(new LineaTxt(
                fecha,
                sucursal.Trim(),
                familia.Trim(),
                grupo.Trim(),
                subGrupo.Trim(),
                codigoLimpio,
                descri.Trim(),
                ParsearIva(ivaRaw),
                ParsearImporte(cantidadRaw),
                ParsearImporte(ventaRaw),
                proveedor.Trim()));
        }
        return lineas;
    }

    /// <summary>
    /// Every non-digit is removed first, so a year-month-day value with dashes or a trailing time
    /// reduces to its first eight digits, read as yyyyMMdd; fewer than eight digits fails.
    /// </summary>
    private static bool TryFecha(string raw, out DateTime fecha)
    {
        fecha = default;
        var digitos = new string((raw ?? "").Where(char.IsDigit).ToArray());
        if (digitos.Length < 8)
            return false;
        return DateTime.TryParseExact(digitos.Substring(0, 8), "yyyyMMdd",
            CultureInfo.InvariantCulture, DateTimeStyles.None, out fecha);
    }

    // 21 -> 21, 1.21 -> 21, 1.105 -> 10.5
    internal static decimal ParsearIva(string raw)
    {
        // Values above 2 are already percentages and values between 1 and 2 are multipliers;
        // exactly 2 is read as a multiplier and gives 100, and values of 1 or less come back
        // unchanged.
        var v = ParsearImporte(raw);
        if (v > 2) return v;
        if (v > 1) return Math.Round((v - 1) * 100, 2);
        return v;
    }

    /// <summary>
    /// Text with a comma is tried first in the es-AR culture ("1.234,5" gives 1234.5); otherwise
    /// commas become dots and the text is read with the invariant culture. Blank or unreadable text
    /// gives 0 rather than an error.
    /// </summary>
    internal static decimal ParsearImporte(string raw)
    {
        var txt = (raw ?? "").Trim();
        if (txt.Length == 0)
            return 0;
        if (txt.Contains(',') && decimal.TryParse(txt, NumberStyles.Number, CulturaAr, out var ar))
            return ar;
        if (decimal.TryParse(txt.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out var inv))
            return inv;
        return 0;
    }

    /// <summary>
    /// Every name comparison in the import (branches, product types, rubros, subrubros) goes
    /// through this trim-and-uppercase key.
    /// </summary>
    private static string Normalizar(string? s) => (s ?? "").Trim().ToUpperInvariant();

    /// <summary>
    /// Trims before measuring, so the limit applies to the text without its surrounding spaces.
    /// </summary>
    private static string Truncar(string? s, int max)
    {
        var txt = (s ?? "").Trim();
        return txt.Length <= max ? txt : txt[..max];
    }

    /// <summary>
    /// Used only for configuration errors found before any work starts, marked as parameter errors.
    /// </summary>
    private static VentasFenvilinImportResultDTO Fallar(VentasFenvilinImportResultDTO r, string msg)
    {
        r.Success = false;
        r.Error = ServiceErrorBase.CreateParameterError(msg);
        return r;
    }

    /// <summary>
    /// One parsed sales row; Iva is a percentage after ParsearIva, VentaSinIva is the net amount
    /// without VAT, and the classification fields are empty in the short layout.
    /// </summary>
    internal readonly record struct LineaTxt(DateTime Fecha, string Sucursal, string Familia, string Grupo,
        string SubGrupo, string Codigo, string Descri, decimal Iva, decimal Cantidad, decimal VentaSinIva,
        string Proveedor);
    /// <summary>
    /// The branch name as written in the parameters, its account, and its seller (0 when the
    /// account has none).
    /// </summary>
    private readonly record struct MapaSucursal(string NombreArchivo, int Cuenta, short Vended);
    /// <summary>
    /// Fallback values for new articles and for the header's responsible user and deposit, loaded
    /// once per file.
    /// </summary>
    private readonly record struct ArticuloDefaults(int Modelo, short Perfil, short Unidad, short Tipmov, int Ubicac,
        short Presen, short Deposi, short Respon);
    /// <summary>
    /// Per-file outcome that ImportarAsync turns into a rename, a partial mark with a log, or no
    /// change.
    /// </summary>
    private enum CierreArchivo { Completo, Parcial, Pendiente }
    /// <summary>
    /// Avisos go into the result notices; Fallos are the lines written to the partial-load log.
    /// </summary>
    private sealed record CierreImportacion(CierreArchivo Estado, List<string> Avisos, List<string> Fallos);
}
