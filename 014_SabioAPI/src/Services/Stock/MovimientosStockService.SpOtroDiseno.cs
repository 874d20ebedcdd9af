/*
 * Reads and writes stock movements for the company picked by the request alias. The code fills a
 * comprobante's display config, records a movement, resolves serials, lists talonarios and the
 * next number, loads one movement by its internal number, and runs the paged query. Each public
 * method resolves the alias with ObtenerAlias and opens its own context from
 * _sabioDbContextFactory. GrabarEnTransaccionAsync instead works on the context it receives and
 * opens a second one only for the counterpart comprobante and counterpart detail. It writes no
 * detail until IntentarGrabarMovimientoSpAsync returns a positive Nroint, and it saves every row
 * as soon as the row is built. ConsultarAsync applies, in order, the helper filters, the optional
 * habilitados path, pagination, Nrocom padding, visibility and totals.
 */
using SabioAPI.Services.Domain;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Npgsql;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Stock.MovimientosStock;
using System.Security.Claims;

namespace SabioAPI.Services.Stock;

using SabioDbContext;
/// <summary>
/// Otro diseño de MovimientosStockService (procedimiento almacenado), fuera del build: ver su línea en SabioAPI.csproj.
/// </summary>
public partial class MovimientosStockService
{
    /// <summary>Completa [[SND-...]], códigos y oculta comprobantes inactivos en la config.</summary>
    private async Task CompletarConfigStockAsync(string alias, ComprobanteStockConfigDTO dto)
    {
        // Any failure while completing is logged as a warning and not rethrown. The dto keeps
        // whatever fields were already changed before the failure, so a caller may get a config
        // that is only partly completed.
        try
        {
            using SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

            #region Texto decodificado
            // The [[SND-...]] index is loaded only when some text field contains a marker, so
            // configs without markers run no query here. One index then serves all four text
            // fields.
            if (await ComprobanteConfigVisualizacion.AnyBuscaSndAsync(dto))
            {
                Dictionary<string, string?> indice = await ComprobanteConfigVisualizacion.CargarIndiceSndAsync(db);
                // Each of Tx2 to Tx5 is decoded on its own against the same index. A null field
                // stays null instead of becoming an empty text.
                dto.Tx2 = dto.Tx2 is null
                    ? null
                    : ComprobanteConfigVisualizacion.DecodificarSndATextoAsync(dto.Tx2, indice);
                dto.Tx3 = dto.Tx3 is null
                    ? null
                    : ComprobanteConfigVisualizacion.DecodificarSndATextoAsync(dto.Tx3, indice);
                dto.Tx4 = dto.Tx4 is null
                    ? null
                    : ComprobanteConfigVisualizacion.DecodificarSndATextoAsync(dto.Tx4, indice);
                dto.Tx5 = dto.Tx5 is null
                    ? null
                    : ComprobanteConfigVisualizacion.DecodificarSndATextoAsync(dto.Tx5, indice);
            }
            #endregion

            #region Observ label
            // A null label leaves Observ as the config had it; only a resolved label replaces it.
            string? observLabel = await ComprobanteConfigVisualizacion.ResolverObservLabelAsync(db, dto.MensajeObservEnPrefijo);
            if (observLabel != null)
                dto.Observ = observLabel;
            #endregion

            #region Inactivo: ocultar comprobante
            // VMuestra alone decides whether the comprobante counts as inactive. An inactive one
            // gets its number masked and its UI fields cleared.
            if (ComprobanteConfigVisualizacion.EsInactivoSiVmuestraMenosUno(dto.VMuestra))
            {
                // A Nrocom made only of dashes is taken as already masked, so masking is not
                // repeated. For example, "----" equals new string('-', 4) and is left alone.
                if (!string.Equals(dto.Nrocom, new string('-', dto.Nrocom.Length), StringComparison.Ordinal))
                    ComprobanteConfigVisualizacion.EnmascararNroSecuenciaEnNrocom(dto);
                // Clearing runs for every inactive comprobante, whether or not the number was
                // masked just before.
                ComprobanteConfigVisualizacion.LimpiarCamposUiSiInactivo(dto);
            }
            #endregion
        }
        catch (Exception ex)
        {
            MyLogger.logger.Warning(ex, "MovimientosStockService: no se pudo completar Config desde BD para {Codigo}.", dto.Codigo);
        }
    }

    /// <summary>
    /// Fills the serial, the warranty date and the deposit name on detail lines that are already
    /// loaded. It runs one query for serials and at most one for deposits, then matches the results
    /// in memory, so the number of lines does not change the number of queries.
    /// </summary>
    private static async Task CompletarSerialesAsync(SabioDbContext db, List<MovStockLineaGrabadaDTO> detalles)
    {
        // Lines without a serial (Nroser 0) count as entries here. The query is skipped only when there are no
        // detail lines.
        int[] nrosSer = detalles.Select(d => d.Nroser).Distinct().ToArray();
        if (nrosSer.Length == 0)
            return;

        // ToDictionary throws on a repeated Nroser, so serial numbers are expected to be unique
        // among the rows that match. Lines with Nroser 0 are part of the query too.
        Dictionary<int, SerialesArticulosModel> serialesPorNro = (
            await db.SerialesArticulos
                .AsNoTracking()
                .Where(s => nrosSer.Contains(s.Nroser))
                .ToListAsync())
            .ToDictionary(s => s.Nroser);

        // Nrodep is nullable. Distinct comes first and Where(n > 0) then drops both nulls and
        // zero. For example, {null, 0, 3, 3} becomes {null, 0, 3} and then [3].
        int?[] nrosDep = detalles.Select(d => d.Nrodep).Distinct().Where(n => n > 0).ToArray();
        // Deposit codes are cast to short for the query and back to int for the key. DistinctBy
        // keeps the first row per code, so duplicate deposits do not break ToDictionary. A null
        // name becomes an empty text.
        Dictionary<int, string> depositosPorNrodep = nrosDep.Length == 0
            ? new Dictionary<int, string>()
            : (await db.Depositos
                .AsNoTracking()
                .Where(d => nrosDep.Select(n => (short)n).Contains(d.Deposi))
                .Select(d => new { d.Deposi, d.Nombre })
                .ToListAsync())
              .DistinctBy(d => d.Deposi)
              .ToDictionary(d => (int)d.Deposi, d => d.Nombre ?? string.Empty);

        foreach (MovStockLineaGrabadaDTO det in detalles)
        {
            // Lines with Nroser 0, or with a serial not found above, keep their Serial and
            // FechaGarantia as they were.
            if (det.Nroser > 0 && serialesPorNro.TryGetValue(det.Nroser, out SerialesArticulosModel? s))
            {
                det.Serial = s.Serial;
                det.FechaGarantia = s.FechaGarantia;
            }
            // The deposit name is set only for a positive Nrodep that the lookup found.
            if (det.Nrodep > 0 && depositosPorNrodep.TryGetValue(det.Nrodep.Value, out string? nombre))
                det.DepositoDescrip = nombre;
        }
    }

    /// <summary>
    /// Records one stock movement. It checks the quantities, optionally numbers a vale, and builds
    /// the header plus an optional counterpart header. It passes them to
    /// IntentarGrabarMovimientoSpAsync, then for each line writes the detail, the stock rows and
    /// the mov_stock rows. It finally updates last purchase data and returns the assigned numbers.
    /// An error result returns at once; rows already saved for earlier lines are not undone by this
    /// method.
    /// </summary>
    private async Task<ResultadoGrabado> GrabarEnTransaccionAsync(
        SabioDbContext db,
        GrabarMovStockRequest request,
        ComprobanteStockConfigDTO config,
        List<MovStockLineaDTO> lineas,
        string codigoComprobante,
        string observ,
        DateTime fecha,
        short deposito,
        short respon,
        short nrodep,
        string alias)
    {
        // A positive DepositoDestino from the request wins. Zero or less falls back to the origin
        // deposit, so with no destination both stock rows below go to the same deposit.
        short depositoDestino = request.DepositoDestino > 0 ? request.DepositoDestino : deposito;
        // La legacy incrementa mov_cabecera.cantidad==0 hasta sumar las líneas reales.
        short totalItemsPedidos = (short)lineas.Sum(l => l.Cantidad >= 0 ? (int)l.Cantidad : 0);

        // Negative quantities count as 0 and each quantity is cast to int before summing. For
        // example, lines of 3 and -1 sum to 3. Lines of -2 and 0 sum to 0, and the operation is
        // refused before anything is written.
        if (totalItemsPedidos <= 0)
            return new ResultadoGrabado(null, null, 0, null, null, null, false, null, "La operación no tiene cantidades pedidas.");

        // Only VGenVale equal to 1 turns on the vale; any other value leaves nrovale at 0.
        bool generarVale = config.VGenVale == 1;
        int nrovale = 0;
        if (generarVale)
        {
            // The vale number is the highest positive Nrovale plus one. With no vale yet, the max
            // is null and numbering starts at 1.
            int? mMax = await db.Mov_Articulos.Where(a => a.Nrovale > 0).MaxAsync(a => (int?)a.Nrovale);
            nrovale = (mMax ?? 0) + 1;
        }

        using SabioDbContext contraDb = _sabioDbContextFactory.CreateDbContext(alias);

        // Idlocal comes from InicializarSecuencialLocalAsync on the same context and is sent to
        // the procedure as a_local_id.
        int idLocal = await InicializarSecuencialLocalAsync(db);

        // default(DateTime) is written as UltModif on both headers.
        DateTime blankDate = default;
        // Nroint starts at 0 and Numero at null. From here on, the internal number used is
        // resultado.Nroint, not a value on this object.
        Mov_ArticulosModel mov = new()
        {
            Idlocal = idLocal,
            Ubicacion = null,
            Nroint = 0,
            Compro = codigoComprobante,
            Letra = null,
            Numero = null,
            Compax = null,
            Alfa = null,
            Fecha = fecha,
            Hora = DateTime.Now.ToString("HH:mm:ss"),
            Respon = respon,
            Confir = null,
            Articu = null,
            Cantid = 0,
            Nroint4 = null,
            Numdes = null,
            Deposi = deposito,
            Nrodep = nrodep,
            Comenta = null,
            Entsal = 0,
            Empred = 0,
            Proyec = 0,
            Localidad = 0,
            Nrovale = nrovale,
            Observ = observ,
            Confirma = 0,
            // La legacy siempre inserta Cantid/Stkpen como 0 y el stock se calcula en consulta sumando Det.
            Stkpen = 0,
            Anulad = null,
            UltModif = blankDate
        };

        // The counterpart comprobante is looked up through the second context. When it is null, no
        // counterpart header and no counterpart mov_stock row are built.
        string? comprobanteContrapartida = await ResolverComprobanteContrapartidaAsync(contraDb, config);
        // The counterpart header has no Idlocal, Numero or Nrovale, and its Respon is always 0.
        Mov_ArticulosModel? movContra = comprobanteContrapartida == null ? null : new()
        {
            Nroint = 0,
            Compro = comprobanteContrapartida,
            Letra = null,
            Alfa = null,
            Fecha = fecha,
            Hora = DateTime.Now.ToString("HH:mm:ss"),
            Respon = 0,
            Confir = null,
            Articu = null,
            Cantid = 0,
            Nroint4 = null,
            Numdes = null,
            Deposi = deposito,
            Nrodep = nrodep,
            Comenta = null,
            Entsal = 0,
            Empred = 0,
            Proyec = 0,
            Localidad = 0,
            Observ = observ,
            Confirma = 0,
            Stkpen = 0,
            Anulad = null,
            UltModif = blankDate
        };

        // Any non-zero ActualizarNumero becomes 1, and null or 0 becomes 0. For example, 5 gives
        // 1.
        short actualizarNumero = ((short?)config.ActualizarNumero ?? 0) != 0 ? (short)1 : (short)0;

        string? gestionTransferencia = await NormalizarIdUsuariosNroMovTransferenciaAsync(db);

        // This text only feeds the log line below. The :00 formats pad numeric config values to
        // two digits, so Estado 3 shows as 03.
        string argumentos = $"a_nroint_dev: {mov.Nroint}"
            + $", a_local_id: {mov.Idlocal}"
            + $", a_numero: {mov.Numero}"
            + $", a_compro: {mov.Compro}"
            + $", a_tipo_comprob: {config.Tipo}"
            + $", a_letra: {mov.Letra}"
            + $", a_slogan: {config.Slogan}"
            + $", a_fecha: {mov.Fecha}"
            + $", a_hora: {mov.Hora}"
            + $", a_observ: {mov.Observ}"
            + $", a_respon: {mov.Respon}"
            + $", a_confir: {mov.Confir}"
            + $", a_deposi: {mov.Deposi}"
            + $", a_encar: {mov.Nrodep}"
            + $", a_actualizar_num: {actualizarNumero}"
            + $", a_cpbte_pedido: {config.CbtePedido}"
            + $", a_estactual_ped: {config.EstactualPed}"
            + $", a_estado: {config.Estado:00}"
            + $", a_stkpen: {config.Stkpen:00}"
            + $", a_contadoiva: {config.Contadoiva:00}"
            + $", a_agencia: {config.Agencia:00}"
            + $", a_genvale: {(generarVale ? 1 : 0):00}"
            + $", a_nrovale1: {mov.Nrovale}"
            + $", a_total_items: {totalItemsPedidos}"
            + $", a_crea_contraasiento: {(movContra == null ? 0 : 1)}"
            + $", a_compro_contraparti: {movContra?.Compro}"
            + $", a_letra_contraparti: {movContra?.Letra}"
            + $", a_nroint_contra: {movContra?.Nroint}"
            + $", a_observ_contraparti: {movContra?.Observ}"
            + $", a_deposito_destino: {depositoDestino}"
            + $", a_nro_proyecto: {mov.Proyec}"
            + $", a_entsal: {mov.Entsal}"
            + $", a_entsal1 (codigo e/s): {mov.Entsal}";
        MyLogger.logger.Information($"GRABADO MOV STOCK | a_nroint_dev: {argumentos}");

        // The header, the optional counterpart header and the config go to
        // IntentarGrabarMovimientoSpAsync. Its Nroint, numbers and error drive the rest of this
        // method.
        var resultado = await IntentarGrabarMovimientoSpAsync(
            db, mov, movContra, config, codigoComprobante,
            fecha, deposito, deposito, observ, respon, nrodep, false);

        // A non-positive Nroint means the movement was not recorded. The procedure's error, or a
        // generic text, is returned and no detail is written.
        if (resultado.Nroint <= 0)
            return new ResultadoGrabado(null, null, 0, null, null, null, false, null, resultado.Error ?? "No se pudo grabar el movimiento.");

        MyLogger.logger.Information("GRABADO MOV STOCK | resultado: {@resultado}", resultado);

        // El SP puede corregir el Nrocom (ej. generado por serie); si es null, se genera.
        string nrocomInterno = mov.Nrocom ?? await GenerarNrocomFormateadoAsync(db, resultado.Nroint);

        bool pudoActualizarNumero = resultado.Nroint > 0 || mov.Numero != null;

        // Lines are handled in list order. Each line saves its detail, stock and mov_stock rows
        // before the next line starts, and an error on any line returns immediately.
        for (int i = 0; i < lineas.Count; i++)
        {
            MovStockLineaDTO linea = lineas[i];
            // Slots 0 to 2 receive the first three values of ArmarDetalleAsync. Slot 0 may be
            // replaced by the counterpart call below before it feeds Cantidad2, and slot 1 feeds
            // Stkfis.
            int[] datosDetalle = new int[4];
            string? errorCodigo = resultado.Error;

            (datosDetalle[0], datosDetalle[1], datosDetalle[2], errorCodigo) = await ArmarDetalleAsync(db, linea, config, deposito, resultado.Nroint, config.Contraasiento == 1);
            // An error here returns without a Nroint, even though the header and the earlier lines
            // are already written.
            if (errorCodigo != null)
            {
                return new ResultadoGrabado(null, null, 0, null, null, null, false, null, errorCodigo);
            }

            // The counterpart line comes from the other end of the list. With three lines, i = 0
            // pairs with index 2, i = 1 with index 1 and i = 2 with index 0.
            MovStockLineaDTO lineaContra = lineas[lineas.Count - 1 - i];
            bool hayContra = movContra != null && contraDb != null;
            // The counterpart detail is built on the second context with the destination deposit.
            // Only its first value is kept.
            if (hayContra)
            {
                (datosDetalle[0], _, _, _) = await ArmarDetalleAsync(contraDb!, lineaContra, config, depositoDestino, resultado.Nroint, hayContra);
                if (datosDetalle[0] > 0)
                {
                    // A positive Ubicar on the counterpart line switches the destination to the
                    // header's origin deposit. The switch stays in effect for every later line,
                    // because depositoDestino is declared outside the loop.
                    if (lineaContra.Ubicar > 0) depositoDestino = mov.Deposi;
                }
            }

            // Cantidad2 takes slot 0 only when UnidMedida contains COSTO, and 0 otherwise. Costo
            // is written as 0, so Valor and Total of the main mov_stock row below are 0 as well.
            Det_Mov_ArticulosModel detRow = new()
            {
                Nroint = resultado.Nroint,
                Numero = linea.NumeroLote,
                Articu = linea.Codart.Trim(),
                Cantid = linea.Cantidad,
                Cantidad2 = config.UnidMedida?.Contains("COSTO") == true ? datosDetalle[0] : 0,
                Stkfis = datosDetalle[1],
                Tranid = 0,
                Ubicar = linea.Ubicar,
                Nroser = linea.Nroser,
                Timestamp_a = DateTime.Now,
                Costo = 0,
                Detalle = null,
                Prepar = 0
            };

            MyLogger.logger.Information("DETALLE GRABADO MOV STOCK | Nroint={Nroint}, Articu={Articu}, Cantid={Cantid}, Stkfis={Stkfis}, Costo={Costo}",
                resultado.Nroint, detRow.Articu, detRow.Cantid, detRow.Stkfis, detRow.Costo);

            db.Det_Mov_Articulos.Add(detRow);
            await db.SaveChangesAsync();

            // Trigger trg_digital_articulos: si el comprobante usa tabla DIGITALES, la firma digital
            // de las líneas queda con conf_bd=0 hasta que el SP fn_comprobar_digitales la confirma.
            // Lo hacemos DESPUÉS del insert del detalle porque el SP lee det_mov_articulos.
            if (config.Tabla == "DIGITALES")
                await CalcularConfDigitalAsync(db, detRow.Nroint);

            // Both stock values stay 0 unless VerificarStockContraSalida is 1 and Tipo is 3.
            decimal stockActual = decimal.Zero;
            decimal stockContra = decimal.Zero;
            if (config.VerificarStockContraSalida == 1 && config.Tipo == 3)
            {
                stockActual = await ObtenerStockDisponibleAsync(db, linea.Codart, deposito);
                // Without a counterpart, the destination stock is not read; the line quantity is
                // used in its place.
                stockContra = hayContra ? await ObtenerStockDisponibleAsync(db, linea.Codart, depositoDestino) : linea.Cantidad;
            }

            // The origin stock row is skipped only when a verified read returned negative stock.
            // With verification off, stockActual is 0 and the row is written.
            if (stockActual >= 0)
            {
                // VENTAS maps to 2, COMPRAS to 1, and any other value, null included, to 0.
                short docladr = config.ActualizarDocladr switch
                {
                    "VENTAS" => 2,
                    "COMPRAS" => 1,
                    _ => 0
                };
                // Linea is the 1-based position of the line in the list. Stock holds the value
                // read above, or 0 when it was not read.
                SabioActStock? stockRow = new SabioActStock()
                {
                    Codart = linea.Codart.Trim(),
                    Deposito = deposito,
                    Nroint = detRow.Nroint,
                    Linea = i + 1,
                    Stock = stockActual,
                    Direccion = config.SignoStock,
                    Fecha = fecha,
                    RecibeActualizac = null,
                    Hora = (short)0,
                    UltCosto = datosDetalle[3] != 0 ? datosDetalle[3] : 0,
                    Docladr = docladr,
                    Cantid = detRow.Cantid,
                    Compro = mov.Compro,
                    Numero = mov.Numero,
                    NroRem = nrocomInterno,
                    ParaVentasCoop = false
                };

                MyLogger.logger.Information("STOCK GRABADO MOV STOCK | {@ActStock}", stockRow);

                db.ActStock.Add(stockRow);
                await db.SaveChangesAsync();
                // The cache entry keyed by the base prefix, the trimmed article and the deposit is
                // removed only after the row is saved.
                await _cacheService.RemoveAsync(StockService.ClaveFisico(CachePorBase.Prefijo(db), linea.Codart.Trim(), deposito.ToString()));
                _stockDisponibleSnapshotService.MarcarArticuloDesactualizado(alias, linea.Codart);
            }

            // stockContra is 0 when it was not verified, so this row is written unless a verified
            // value was -1 or lower.
            if (stockContra > -1)
            {
                // The branch is picked when SignoStock is "-" with VCte 1, or "+" otherwise.
                // Example: SignoStock "-", VCte 1, VCbteResp 1, stockActual 10 and quantity 4 give
                // -(10 - 4) = -6. Multiplying by VCbteResp keeps -6, and without a counterpart the
                // sign flip below makes it 6.
                decimal stockContraNew = config.SignoStock == (config.VCte == 1 ? "-" : "+")
                    ? (config.VCbteResp == 1 ? 0 - (stockActual - linea.Cantidad) : stockContra - linea.Cantidad)
                    : (config.VCbteResp == 1 && hayContra ? stockActual + linea.Cantidad : stockContra);

                // VCbteResp scales the result as well, so a VCbteResp of 0 always gives 0 here.
                stockContraNew *= config.VCbteResp;
                // Without a counterpart, the sign of the destination value is flipped.
                if (!hayContra) stockContraNew *= -1;

                // Same layout as the origin row, but on the destination deposit. Docladr is 3 with
                // a counterpart and 20 without, and Compro is null when there is no counterpart
                // header.
                SabioActStock? stockRowContra = new SabioActStock()
                {
                    Codart = linea.Codart.Trim(),
                    Deposito = depositoDestino,
                    Nroint = detRow.Nroint,
                    Linea = i + 1,
                    Stock = stockContraNew,
                    Direccion = config.SignoStock,
                    Fecha = fecha,
                    RecibeActualizac = null,
                    Hora = (short)0,
                    UltCosto = datosDetalle[3] != 0 ? datosDetalle[3] : 0,
                    Docladr = hayContra ? 3 : 20,
                    Cantid = detRow.Cantid,
                    Compro = movContra?.Compro,
                    Numero = mov.Numero,
                    NroRem = nrocomInterno,
                    ParaVentasCoop = false
                };

                MyLogger.logger.Information("STOCK GRABADO CONTRA MOV STOCK | {@ActStock}", stockRowContra);

                db.ActStock.Add(stockRowContra);
                await db.SaveChangesAsync();
                // The destination deposit may be the origin one when no destination was given or
                // Ubicar switched it.
                await _cacheService.RemoveAsync(StockService.ClaveFisico(CachePorBase.Prefijo(db), linea.Codart.Trim(), depositoDestino.ToString()));
                _stockDisponibleSnapshotService.MarcarArticuloDesactualizado(alias, linea.Codart);
            }

            // Insert en mov_stock: registra el movimiento de stock. La clave PK (nroint)
            // y la consecutiva (valor_modif) ya las asigna el setup de BD; la columna
            // valor_modif queda sin tocar.
            SabioMovStock? movStockCabecera = new()
            {
                Compro = codigoComprobante,
                Cantid = linea.Cantidad,
                Valor = detRow.Costo,
                Signo = config.SignoStock,
                Docladr = config.Docladr,
                Fecha = fecha,
                Asociado = false,
                Compro1 = resultado.ComproDebe ?? codigoComprobante,
                Asocnro = resultado.Numero is { Length: > 0 } &&
                    !string.IsNullOrWhiteSpace(resultado.ComproDebe) &&
                    !string.IsNullOrWhiteSpace(config.ModeloCbte) &&
                    !string.IsNullOrWhiteSpace(config.Letra) &&
                    !resultado.Numero.StartsWith(config.ModeloCbte + config.Letra, StringComparison.OrdinalIgnoreCase) &&
                    !resultado.Numero.StartsWith("00", StringComparison.OrdinalIgnoreCase)
                    ? (resultado.NumeroDebe ?? resultado.Numero[^8..])
                    : resultado.Numero,
                Codigo = linea.Codart.Trim(),
                Tipo = linea.Codart.Length > 2 ? "AR" : (linea.Codart[0] == '0' ? "CC" : "AR"),
                Unidades = linea.Cantidad,
                Detalle = null,
                Nroint = resultado.Nroint,
                Activo = false,
                Usuario = respon,
                Hora = "00:00:00",
                Codigaux = linea.Codart.Trim()[^2..],
                Serie = (resultado.Numero?[^5..] ?? nrocomInterno[^5..]),
                NroRem = nrocomInterno,
                Total = detRow.Costo * config.VCbteResp * linea.Cantidad,
                Letra = resultado.Numero is { Length: > 8 }
                    ? resultado.Numero[(resultado.Numero.Length - 8)..^7]
                    : resultado.Numero,
                UltModif = fecha,
                ConfDigit = false,
                Timestamp_a = DateTime.Now
            };

            MyLogger.logger.Information($"MOV_STOCK GRABADO MOV_STOCK | a_actualizar_num: {actualizarNumero} | requiere_impres: {resultado.Requiere_impres} | {movStockCabecera.GetFieldEqualsValues()}");
            MyLogger.logger.Information("STOCKDEBUGMOVIMIENTOSTOCKDBCONTEXT {@Row}", movStockCabecera);

            // The row saved here takes Asocnro from NumeroDebe, or from the last eight characters
            // of Numero, only when all of these hold: Numero, ComproDebe, ModeloCbte and Letra are
            // set, and Numero starts neither with ModeloCbte plus Letra nor with 00. Otherwise
            // Asocnro is Numero as is. For a Numero longer than eight characters, its Letra is the
            // single character just before the last seven.
            db.MovimientosStock.Add(movStockCabecera);
            await db.SaveChangesAsync();
            // The counterpart mov_stock row exists only when there is a counterpart header. It
            // reuses the main Nroint and keeps the last five characters of the main row's Asocnro.
            if (movContra != null)
            {
                // Tipo follows the same rule as the main row. A code longer than two characters is
                // AR, and a shorter one is CC only when it starts with 0. For example, "05" gives
                // CC, while "7" and "012" give AR.
                SabioMovStock? movStockContra = new()
                {
                    Compro = movContra!.Compro,
                    Cantid = linea.Cantidad,
                    Valor = datosDetalle[3] != 0 ? datosDetalle[3] : 0,
                    Signo = config.SignoStock,
                    Docladr = hayContra ? 3 : 20,
                    Fecha = fecha,
                    Compro1 = movStockCabecera.Compro,
                    Asocnro = movStockCabecera.Asocnro?[^5..],
                    Codigo = linea.Codart.Trim(),
                    Tipo = linea.Codart.Length > 2 ? "AR" : (linea.Codart[0] == '0' ? "CC" : "AR"),
                    Unidades = linea.Cantidad,
                    Nroint = resultado.Nroint,
                    Codigaux = linea.Codart.Trim()[^2..],
                    Serie = hayContra ? null : resultado.NumeroContra?[^5..],
                    NroRem = nrocomInterno,
                    Total = datosDetalle[3] != 0 ? datosDetalle[3] * config.VCbteResp * linea.Cantidad : 0,
                    Letra = resultado.NumeroContra?[^8..],
                    UltModif = fecha,
                    Timestamp_a = DateTime.Now
                };
                MyLogger.logger.Information("MOV CONTRA GRABADO MOV_STOCK CONTRA | {@Mov}", movStockContra);
                db.MovimientosStock.Add(movStockContra);
                await db.SaveChangesAsync();
            }

            // Despachos move the quantity cast to int, between the origin and the destination as
            // it stands after any switch above.
            await DespacharNrosdespachosAsync(db, linea.Codart, (int)linea.Cantidad, deposito, depositoDestino);
        }

        // Runs once, after every line is written, with the full list of lines.
        await ActualizarUltimoCompraAsync(db, lineas, deposito, fecha);
        await _sabioDbContextFactory.ClearPoolAsync();
        // The two results differ only in the seventh value, which is true when
        // pudoActualizarNumero is false. movContra?.Nroint > 0 is false when there is no
        // counterpart, because a lifted comparison with null yields false.
        if (!pudoActualizarNumero)
        {
            return new ResultadoGrabado(resultado.Nroint, nrocomInterno, nrovale, movContra?.Nroint ?? 0, movContra?.Nrocom, mov.Nroint, true, movContra?.Nroint > 0, null);
        }

        return new ResultadoGrabado(resultado.Nroint, nrocomInterno, nrovale, movContra?.Nroint ?? 0, movContra?.Nrocom, mov.Nroint, false, movContra?.Nroint > 0, null);
    }

    /// <summary>
    /// Resuelve el serial de una línea: si viene un despacho se busca el serial por nrodes,
    /// si no, por el número de serie indicado en la línea.
    /// </summary>
    private static async Task<(int Nroser, string? Error)> ResolverSerialAsync(SabioDbContext db, MovStockLineaDTO linea, string codart, short deposito, string signo)
    {
        // A NroSerie that is not an integer counts as 0.
        int candidato = int.TryParse(linea.NroSerie, out int n) ? n : 0;

        // A positive Nrodes takes the despacho path. That path discards NroSerie and does not look
        // at the signo.
        if (linea.Nrodes is > 0)
        {
            // Entrada (+): debe existir el despacho y su serial.
            bool hayMovimiento = await db.Nrosdespachos
                .AnyAsync(d => d.Nrodes == linea.Nrodes && d.Codart == codart);
            if (!hayMovimiento)
                return (0, "No se controlan los despachos de " + codart + ".");

            // The first serial row the database returns for the despacho is used. No row gives 0,
            // which leads to the error below.
            candidato = await db.Serialesdespachos
                .Where(s => s.Nrodes == linea.Nrodes)
                .Select(s => (int?)s.Nroser)
                .FirstOrDefaultAsync() ?? 0;
            if (candidato <= 0)
                return (0, "El artículo " + codart + " se carga por número de serie.");

            return (candidato, null);
        }

        // Salida (-): el serial tiene que estar en el depósito de origen y ser su único stock.
        if (candidato <= 0)
            return (0, "El artículo " + codart + " se carga por número de serie.");

        // For an outgoing line, this serial's stock in the origin deposit must be exactly 1. Stock
        // 3 is refused, with 1 - 3 = -2 in the message. For a signo other than "-", the check is
        // not applied.
        decimal stockEnOrigen = await StockSerialEnDepositoAsync(db, candidato, deposito);
        if (signo == "-" && stockEnOrigen != 1)
        {
            // The message shows the serial's Elemento Guid; .Value needs the serial row to exist.
            Guid codigoSerie = (await db.SerialesArticulos
                .AsNoTracking()
                .Where(s => s.Nroser == candidato)
                .Select(s => (Guid?)s.Elemento)
                .FirstOrDefaultAsync())!.Value;
            return (0, $"El serial {codigoSerie} de {codart} quedaría con stock {1 - stockEnOrigen} en este depósito. Tiene que quedar en 0.");
        }

        return (candidato, null);
    }

    /// <summary>
    /// Lists the distinct letter and number pairs of the comprobante's talonarios, limited to the
    /// numbers the current user may use. The list is empty when the alias or the config is missing.
    /// </summary>
    public async Task<List<MovStockTalonarioDTO>> ObtenerTalonariosAsync(string codigoComprobante, string? letra = null)
    {
        string? alias = ObtenerAlias();
        if (alias == null)
            return new();
        ComprobanteConfigDTO? config = await _sistemaConfigService.GetConfigComprobanteStockAsync(alias, codigoComprobante.Trim());
        if (config == null)
            return new();

        using SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
        short usuario = ObtenerUsuarioActual();
        // A null list means the user is not restricted. An empty list filters every talonario out.
        List<short>? numerosPermitidos = await TalonariosPorUsuarioHelper.ObtenerNumerosPermitidosAsync(db, usuario);

        // El PK compuesto no tiene alias en tabla: GroupBy no traduce. Deduplicamos en C#.
        IQueryable<TalonariosModel> baseQuery = db.Talonarios.AsNoTracking()
            .Where(t => t.Compro == config.Codigo);
        if (numerosPermitidos != null)
            baseQuery = baseQuery.Where(t => numerosPermitidos.Contains(t.Numero));
        if (!string.IsNullOrWhiteSpace(letra))
        {
            string letraTrim = letra.Trim();
            // Letters are compared trimmed on both sides, so a stored "A " matches a requested
            // "A".
            baseQuery = baseQuery.Where(t => t.Letra.Trim() == letraTrim);
        }

        List<TalonariosModel> filtrados = await baseQuery.ToListAsync();
        // Grouping uses the untrimmed letter, so "A" and "A " become two entries with the same
        // trimmed Letra. Results are ordered by letter, then by number.
        List<MovStockTalonarioDTO> distintos = filtrados
            .GroupBy(t => new { t.Letra, t.Numero })
            .Select(g => new MovStockTalonarioDTO { Letra = g.Key.Letra.Trim(), Numero = g.Key.Numero })
            .OrderBy(t => t.Letra)
            .ThenBy(t => t.Numero)
            .ToList();
        return distintos;
    }

    /// <summary>
    /// Decides whether the current user may emit on this talonario now and, if so, returns the next
    /// number. A result with a Motivo and no Numero explains a refusal.
    /// </summary>
    public async Task<MovStockProximoNroDTO?> ObtenerProximoNroAsync(string codigoComprobante, short talonario)
    {
        string? alias = ObtenerAlias();
        if (alias == null)
            return null;

        using SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

        DateTime fechaHoy = DateTime.Now;
        TimeSpan horaActual = fechaHoy.TimeOfDay;

        IQueryable<CajeroCuponesModel> queryBase = db.Cajerocupones.AsNoTracking()
            .Where(c => c.Compro == codigoComprobante && c.Numero == talonario);
        // The cajero row with the latest date, and for that date the earliest start time, is the
        // one checked.
        CajeroCuponesModel? configCajero = await queryBase
            .OrderByDescending(c => c.Fecha)
            .ThenBy(c => c.HoraInicia)
            .FirstOrDefaultAsync();
        // The checks apply when there is no cajero row, when the row's date is before today, or
        // when the start time has been reached. Otherwise no user row is read, the checks below
        // are skipped, and EsGenerado stays false.
        bool tomarEnCuenta = configCajero == null ||
            fechaHoy.Date > configCajero.Fecha.Value.Date ||
            horaActual >= configCajero.HoraInicia;

        Talonarios_UsuariosModel? configUsuario = null;
        if (tomarEnCuenta)
        {
            short usuario = ObtenerUsuarioActual();
            // A user row without a letter is preferred. Failing that, any row for the user is
            // taken, with rows that have a letter first, because false sorts before true.
            configUsuario = await db.TalonariosUsuarios.AsNoTracking().AsQueryable()
                .Where(u => u.Compro == codigoComprobante && u.Numero == talonario && u.Usuario == usuario && u.Letra == null)
                .FirstOrDefaultAsync();
            if (configUsuario == null)
                configUsuario = await db.TalonariosUsuarios.AsNoTracking().AsQueryable()
                    .Where(u => u.Compro == codigoComprobante && u.Numero == talonario && u.Usuario == usuario)
                    .OrderBy(u => u.Letra == null)
                    .FirstOrDefaultAsync();
        }

        if (tomarEnCuenta)
        {
            // A Porcajero of 0 or less blocks this user even when the cajero checks would pass.
            if (configUsuario != null && configUsuario.Porcajero <= 0)
            {
                return new MovStockProximoNroDTO
                {
                    EsGenerado = configUsuario.Autonum > 0,
                    Letra = (configUsuario.Letra ?? string.Empty).Trim(),
                    Motivo = "Este usuario tiene bloqueado el acceso a este talonario.",
                    BloqueadoPorUsuario = true
                };
            }
            if (configCajero == null)
            {
                return new MovStockProximoNroDTO
                {
                    EsGenerado = false,
                    Letra = null,
                    Numero = null,
                    Motivo = "No puede emitir, la configuración del talonario no es correcta: falta configuración de cajero"
                };
            }
            // Activo is read as hours. A start of 08:00 with Activo 6 ends at 14:00, so on the
            // row's own date a request at 14:01 is refused. On later days the end time is not
            // checked.
            TimeSpan horaFinCajero = configCajero.HoraInicia + TimeSpan.FromHours(configCajero.Activo);
            if (fechaHoy.Date == configCajero.Fecha!.Value.Date && horaActual > horaFinCajero)
            {
                string horaInfo = " - Horario: de " + configCajero.HoraInicia.ToString(@"hh\:mm") + " a " + horaFinCajero.ToString(@"hh\:mm");
                return new MovStockProximoNroDTO
                {
                    EsGenerado = false,
                    Letra = null,
                    Numero = null,
                    Motivo = "No puede emitir porque la configuración de horario del talonario no es correcta." + horaInfo
                };
            }

            if (configUsuario == null)
            {
                return new MovStockProximoNroDTO
                {
                    EsGenerado = false,
                    Letra = null,
                    Numero = null,
                    Motivo = "No puede emitir, la configuración del talonario no es correcta: falta configuración de usuario"
                };
            }
        }

        string textoNro = (configCajero?.Textonro ?? string.Empty).Trim();
        short estilo = configCajero?.Estilo ?? 0;
        // Textonro equal to MANUAL, in any letter case, marks manual numbering.
        string manual = textoNro.ToUpperInvariant() == "MANUAL" ? "S" : "N";
        // Only an Autonum of exactly 1 counts as generated here. The blocked result above reports
        // EsGenerado for any positive Autonum.
        string esGeneradoStr = configUsuario?.Autonum == 1 ? "S" : "N";
        bool esGenerado = esGeneradoStr == "S";
        string letra = (configUsuario?.Letra ?? string.Empty).Trim();
        string caden;
        string? letraGen;

        (caden, esGenerado, letraGen) = await GenerarNrocomAsync(db, codigoComprobante, talonario, esGenerado, manual, estilo);

        // The generated letter is used only when the user row gives none.
        if (string.IsNullOrEmpty(letra) && !string.IsNullOrEmpty(letraGen))
            letra = letraGen;

        // Numero is filled only when GenerarNrocomAsync reports a generated number.
        return new MovStockProximoNroDTO
        {
            EsGenerado = esGenerado,
            Letra = letra,
            Numero = esGenerado ? caden : null
        };
    }

    /// <summary>
    /// Loads one movement with its header, the names of the responsible and of the requester, and
    /// its detail lines. It returns null when the alias or the movement is missing.
    /// </summary>
    public async Task<MovStockGrabadoDTO?> ObtenerPorNrointAsync(int nroint)
    {
        string? alias = ObtenerAlias();
        if (alias == null)
            return null;

        using SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

        // Pre-validation needs an HttpContext and runs before the movement is read, with only the
        // context and nroint.
        IMovimientosStockPreValidacionService preVal = _contextAccessor.HttpContext!.RequestServices.GetRequiredService<IMovimientosStockPreValidacionService>();
        await preVal.ValidarAsync(db, nroint, null, null);

        Mov_ArticulosModel? mov = await db.Mov_Articulos.AsNoTracking()
            .FirstOrDefaultAsync(m => m.Nroint == nroint);
        if (mov == null) return null;

        string codigoComprobante = mov.Compro ?? "";
        ComprobanteConfigDTO? config = await _sistemaConfigService.GetConfigComprobanteStockAsync(alias, codigoComprobante);
        // The config is optional; without it, the result carries a null Config.
        if (config != null)
            await CompletarTxtGalicianoPorCodigosAsync(db, config);

        // Responsable (ruteo)
        short respon = mov.Respon ?? 0;
        string? responNombre = null;
        if (respon > 0)
        {
            // The responsible's name comes from the RES current account whose number equals
            // Respon.
            CuentascorrientesModel? cc = await db.Cuentascorrientes.AsNoTracking()
                .FirstOrDefaultAsync(c => c.TipoCta == "RES" && c.Cuenta == respon);
            responNombre = cc?.Nombre;
        }

        // Solicitó (nrodep)
        int nrodep = (int)(mov.Nrodep ?? 0);
        string? nrodepNombre = null;
        if (nrodep > 0)
        {
            // The requester's name is looked up the same way, with nrodep widened to int.
            CuentascorrientesModel? cc = await db.Cuentascorrientes.AsNoTracking()
                .FirstOrDefaultAsync(c => c.TipoCta == "RES" && c.Cuenta == nrodep);
            nrodepNombre = cc?.Nombre;
        }

        // Detalles
        List<MovStockLineaGrabadaDTO> detalles = await db.Det_Mov_Articulos.AsNoTracking()
            .Where(d => d.Nroint == nroint)
            .Join(db.Mov_Articulos.AsNoTracking(), d => d.Nroint, m => m.Nroint, (d, m) => new { Det = d, Art = m.Articu })
            .GroupJoin(db.Articulos.AsNoTracking(), x => x.Det.Articu, a => a.Codigo, (x, alias) => new { x.Det, x.Art, Alias = alias.Select(a => a.Descri).FirstOrDefault() })
            .Select(x => new MovStockLineaGrabadaDTO
            {
                Nnumlinea = x.Det.Nnumlinea ?? 0,
                Numero = x.Det.Numero,
                Articu = x.Art != null ? x.Art.Trim() : "",
                Codart = x.Det.Articu.Trim(),
                Descri = (x.Alias ?? "").Trim(),
                Cantidad = x.Det.Cantid ?? 0,
                Stkfis = x.Det.Stkfis ?? 0,
                Ctrcom = x.Det.Ctrcom,
                Tranid = x.Det.Tranid,
                Ubicar = x.Det.Ubicar,
                Nroser = x.Det.Nroser ?? 0,
                Nrodep = x.Det.Nrodep,
                Obser = x.Det.Obser != null ? x.Det.Obser.Trim() : null,
                Costo = x.Det.Costo,
                Cantidad2 = x.Det.Cantidad2,
                Detalle = x.Det.Articu != null ? x.Det.Articu.Trim() : null,
                Deposi = mov.Deposi,
                Hora = mov.Hora,
                Timestamp_a = x.Det.Timestamp_a
            })
            .ToListAsync();

        // Seriales y depósitos del detalle
        await CompletarSerialesAsync(db, detalles);

        // Nullable header fields become 0, an empty text or the default date, so these DTO fields
        // are never null.
        return new MovStockGrabadoDTO
        {
            Nroint = mov.Nroint,
            Fecha = mov.Fecha ?? default,
            Hora = mov.Hora,
            Compro = mov.Compro?.Trim() ?? "",
            Letra = mov.Letra?.Trim() ?? "",
            Numero = mov.Numero,
            Compax = mov.Compax?.Trim() ?? "",
            Alfa = mov.Alfa?.Trim() ?? "",
            Respon = respon,
            NomRespon = (responNombre ?? "").Trim(),
            Deposi = mov.Deposi,
            Nrodep = nrodep,
            NrodepNombre = (nrodepNombre ?? "").Trim(),
            Entsal = mov.Entsal ?? 0,
            Empred = mov.Empred ?? 0,
            Proyec = mov.Proyec ?? 0,
            Localidad = mov.Localidad ?? 0,
            Nrovale = mov.Nrovale ?? 0,
            Observ = mov.Observ?.Trim(),
            Confirma = mov.Confirma ?? 0,
            Anulad = (mov.Anulad ?? "").Trim(),
            UltModif = mov.UltModif,
            Txtgall = mov.Txtgall?.Trim(),
            Lineas = detalles,
            Config = config
        };
    }

    /// <summary>
    /// Runs the paged query of movements. After pagination it fills Nrocom, applies visibility,
    /// computes totals and logs the query for the screen.
    /// </summary>
    public async Task<MovStockConsultaResponseDTO> ConsultarAsync(MovStockConsultaFiltrosDTO filtros)
    {
        string? alias = ObtenerAlias();
        if (alias == null)
            return new() { Error = "No se pudo identificar la empresa." };

        // A page size of 0 or less means 50; larger values are capped at PageSizeMax.
        int take = filtros.PageSize <= 0 ? 50 : Math.Min(filtros.PageSize, PageSizeMax);

        ComprobanteStockConfigDTO? config = null;
        if (filtros.VerConfig && !string.IsNullOrWhiteSpace(filtros.Compro))
        {
            // The config is read only when VerConfig is set and a comprobante is given. It goes
            // through CompletarConfigStockAsync before it is used.
            config = await _sistemaConfigService.GetConfigComprobanteStockAsync(alias, filtros.Compro!.Trim());
            await CompletarConfigStockAsync(alias, config);
        }

        using SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

        // --- Repositorio base (tracking + FK declarativa).
        IQueryable<Mov_ArticulosModel> baseQuery = db.Mov_Articulos;
        baseQuery = MovimientosStockConsultaHelper.AplicarFiltrosPrimarios(baseQuery, filtros);

        // --- Joins dinámicos según los campos de los criterios.
        bool presentes = MovimientosStockConsultaHelper.AplicarJoinsDinamicos(ref baseQuery, filtros.Multi);

        // --- Causales de inhabilitación (sólo se arman con VerHabilitados).
        bool fechaEscogeComp = filtros.FechaEscogeComp == null || filtros.FechaEscogeComp == "S";
        // A null FechaEscogeComp counts as S. The three habilitados queries built here are used
        // only by AplicarRutaHabilitados.
        IQueryable<Comprob_HabilitadosModel>? habComp = MovimientosStockConsultaFiltros.ConsultarCompHabilitado(db, config, filtros.Fecha, fechaEscogeComp, filtros.Anulado);
        IQueryable<Nro_HabilitadosModel>? habNro = MovimientosStockConsultaFiltros.ConsultarNroHabilitado(db, config, filtros.Fecha, fechaEscogeComp, filtros.Anulado, null); // VerificaStkMeses ya no viene por filtros
        IQueryable<Prov_HabilitadosModel>? habProv = MovimientosStockConsultaFiltros.ConsultarProvHabilitado(db, config, filtros.Fecha, fechaEscogeComp, filtros.Anulado, null); // VerificaStkMeses ya no viene por filtros

        IQueryable<Mov_ArticulosModel>? ordenador = null;

        // La ruta de "habilitados" proyecta a DTO y da por definitiva la vista
        // del proveedor aun cuando el criterio era por command.provis.
        bool consultadoresHab = MovimientosStockConsultaHelper.AplicarRutaHabilitados(
            ref baseQuery, filtros.VerHabilitados,
            habComp, habNro, habProv,
            device_id: null, // se mantiene por compatibilidad hasta actualizar la ML
            take, skip: 0,
            ComprobDefaultColorRed(config),
            ref ordenador, out bool proyectadoHab);

        bool proyectado = proyectadoHab;

        // --- Filtro dinámico JSON + ordenamiento + paginación.
        MovStockConsultaResponseDTO response = await MovimientosStockConsultaHelper.AplicarFiltrosDinamicoYPaginarAsync(
            baseQuery, filtros, json: null, ordenador, take, proyectado);

        // Si el criterio era por proveedor (UI nueva: command.provis) y la navegación
        // "Prov" no estaba entre el JSON legado y los campos dinámicos, igual se aplica
        // el Where exacto sobre el DTO proyectado (no vía el tracking query).
        if (proyectado && response.Data is not null && filtros.Multi is not null &&
            DictMulti.TryParse(filtros.Multi, out Dictionary<string, object?> dict) && DictMulti.IsCriterioCommandProv(dict))
        {
            // The provider filter runs in memory after pagination, so a page may end up with fewer
            // rows than take.
            short prov = (short)DictMulti.GetIntOrZero(dict, StockConstants.Multi.CommandProv);
            response.Data = response.Data.Where(m => m.Prov == prov).ToList();
        }

        // Completar Nrocom secuencia en DTOs proyectados con 0s (equivalente al amarre del antiguo PL/SQL).
        // Se hace acá (override) porque Nroint/Nrocom vienen de .Select() y no son 100 % editables.
        if (proyectado && response.Data is not null)
        {
            List<int> pendientes = [];
            Dictionary<int, int> nrointADigitos = [];
            foreach (Mov_ArticulosModel m in response.Data)
            {
                // Only the digits of Nrocom are used for the test. From 8 to 13 digits, the row is
                // left unchanged and its last eight digits are recorded. For example,
                // "A-0001-00001234" has 12 digits and records 1234.
                string raw = ((m.Nrocom ?? "") ?? "").Trim();
                string clean = new([.. raw.Where(char.IsDigit)]);
                if (clean.Length >= 8 && clean.Length <= 13)
                {
                    nrointADigitos[m.Nroint] = int.Parse(clean[^8..]);
                    continue;
                }
                // Any other length gets its leading non-digits, or 00 when there are none, plus
                // the last 12 digits zero padded. For example, "AB12345" has only 5 digits, so it
                // becomes "AB" plus twelve zeros and is queued for lookup.
                string? pre = new string(raw.TakeWhile(c => !char.IsDigit(c)).ToArray());
                string sufijo = pre.Length > 0 ? pre : "00";
                int dg12 = clean.Length >= 12 ? int.Parse(clean[^12..]) : 0;
                m.Nrocom = sufijo + dg12.ToString("D12");
                if (dg12 == 0)
                    pendientes.Add(m.Nroint);
            }

            if (pendientes.Count > 0)
            {
                // Queued rows get their prefix and a key from Comprob_Transa, trimmed and
                // upper-cased. For example, compro "rem " with letra "a" gives the key "REMA".
                List<MovSeqItem> lista = await db.Mov_Articulos
                    .AsNoTracking()
                    .Where(a => pendientes.Contains(a.Nroint))
                    .Join(db.Comprob_Transa.AsNoTracking(), a => a.Compro, ct => ct.Compro, (a, ct) => new { a.Nroint, a.Compro, ct.Letra, Pref = ct.Prefix })
                    .Select(x => new MovSeqItem
                    {
                        Nroint = x.Nroint,
                        Pref = x.Pref ?? "",
                        Clave = (x.Compro ?? "").Trim().ToUpperInvariant() + ((x.Letra ?? "").Trim().ToUpperInvariant())
                    })
                    .ToListAsync();

                string[] claves = lista.Select(x => x.Clave).ToArray();
                long[] nroints = lista.Select(x => (long)x.Nroint).ToArray();

                // The SQL lookup runs only for 16 queued rows or fewer; with more, they keep their
                // zero-padded Nrocom.
                if (lista.Count <= 16)
                {
                    // Joins the requested key and nroint pairs with comprobcontable rows of the
                    // same compro and letra that have an asiento. Each such row takes its nroint
                    // from a "sal" mov_digital row, or else from the latest matching mov_articulos
                    // row. The result is distinct key and nroint pairs with a non-null nroint.
                    List<ReportToken> rows = await db.Database
                        .SqlQueryRaw<ReportToken>(@"
                            WITH serials AS (
                                SELECT key, nroint, MAX(lgth) AS lgth
                                FROM (
                                    SELECT x.k AS key, x.v AS nroint, length(x.v::text) AS lgth
                                    FROM unnest(@claves, @nroints) AS x(k, v)
                                    UNION ALL
                                    SELECT cc.compro || cc.letra AS key,
                                      (CASE WHEN md.nroint IS NOT NULL THEN md.nroint
                                       ELSE (SELECT ma.nroint FROM mov_articulos ma WHERE ma.compro = cc.compro AND ma.letra = cc.letra AND ma.numero = cc.numero ORDER BY ma.nroint DESC LIMIT 1)
                                       END)::int8 AS nroint,
                                      0 AS lgth
                                    FROM comprobcontable cc
                                    LEFT JOIN mov_digital md ON md.compro = cc.compro AND md.letra = cc.letra AND md.numero = cc.numero AND lower(md.tipo) = 'sal'
                                    WHERE (cc.compro || cc.letra) IN (SELECT DISTINCT compro || letra FROM mov_articulos WHERE nroint = ANY(@nroints))
                                      AND cc.asiento IS NOT NULL
                                ) AS s
                                GROUP BY key, nroint
                            )
                            SELECT nroint, key AS Clave, lgth AS Lgth FROM serials WHERE nroint IS NOT NULL ORDER BY nroint, key;
                        ",
                        new NpgsqlParameter("claves", claves),
                        new NpgsqlParameter("nroints", nroints))
                        .ToListAsync();
                    // For each key, the distinct nroints are kept in ascending order, and keys are
                    // compared without regard to case.
                    Dictionary<string, List<int>> numerosDisponibles = rows
                        .GroupBy(r => r.Clave ?? "", StringComparer.OrdinalIgnoreCase)
                        .ToDictionary(g => g.Key, g => g.Select(r => r.Nroint).Distinct().OrderBy(n => n).ToList(), StringComparer.OrdinalIgnoreCase);

                    string prefix = GalicianoCompletarDigitosService.PrefijoProcesoActual() ?? "";

                    foreach (MovSeqItem it in lista)
                    {
                        if (!nrointADigitos.TryGetValue(it.Nroint, out int final))
                        {
                            if (!numerosDisponibles.TryGetValue(it.Clave, out List<int>? nums) || nums.Count == 0)
                                continue;

                            // The largest available nroint not above the row's own is used, or 0
                            // if there is none. For example, [5, 9, 14] for nroint 12 gives 9. Its
                            // last eight of twelve padded digits are "00000009", so final is 9.
                            int dg12 = nums.Where(n => n <= it.Nroint).LastOrDefault(0);
                            final = dg12 > 0 ? int.Parse(dg12.ToString("D12")[^8..]) : 0;
                        }

                        // Only a positive number replaces Nrocom. It is written with the row's own
                        // prefix and twelve padded digits, for example "000000000009".
                        if (final > 0 && response.Data?.Find(m => m.Nroint == it.Nroint) is { } row)
                            row.Nrocom = (it.Pref ?? prefix) + final.ToString("D12");
                    }
                }
            }
        }

        // --- Filtrado de visibilidad por comprobante (horario) y normalización.
        //   * Sólo PROYECTADOS (Select DTO): recortan la visibilidad con los valores
        //     del comprobante (VsaleArt/VSaleCpCbte) en lugar de poner mov_articulos.articu/mov_articulos.cantid a NULL.
        if (response.Data is not null && response.Data.Count > 0)
        {
            // Visibility runs only on a non-empty page, using a config that may be null.
            await VisibilidadMovArticulosHelper.FiltrarPorConfigDeposiAsync(db, response.Data, config);
        }

        // --- Recalcular totales tras filtros de visibilidad.
        response.Totales = new()
        {
            OpcionesTotales = filtros.OpcionesTotales,
            TotalArticulos = response.Data?.Sum(m => m.Articu is not null ? 1 : 0) ?? 0,
            TotalCantidad = response.Data?.Sum(m => m.Cantid ?? 0) ?? 0,
            TotalValuado = response.Data?.Sum(m => (m.Cantid ?? 0) * (m.Costo ?? 0)) ?? 0,
            TotalCostoConIva = response.Data?.Sum(m => (m.Cantid ?? 0) * (m.Costo ?? 0)) ?? 0
        };

        // The totals above are recomputed from the page after visibility, so they cover only this
        // page. TotalValuado and TotalCostoConIva use the same formula.
        response.Config = config;

        // --- Campana por resultado.
        response.HayQueCampana = true;
        response.TotalParaCampana = null;
        // Total is the number of rows on this page.
        response.Total = response.Data?.Count ?? 0;

        // --- Traduccion Txtgall decodificada para grids y fichas.
        await CompletarTxtGalicianoPorCodigosAsync(db, response.Data);

        // --- Auditoria por Pantalla: registra cada consulta que actualiza Grid.
        await _useCaseEventLogService.AppendLogForCurrentRequestAsync(
            db,
            0,
            response.Total > 0
                ? $"Consulta OK, cantidadRegistros = {response.Total}."
                : $"Consulta con {response.Total} registros.",
            null,
            null);

        return response;
    }


    // De MovimientosStockService.Consultar.cs: otra forma de resolver el número (la que usa el grabado es la de MovimientosStockService.ProximoComprobante.cs).
        #region Helpers privados
        private async Task<(string Compro, bool EsGenerado, string? MensajeError)> ResolverCompro(
            SabioDbContext.SabioDbContext db, string? codigo, bool esGenerado, string? manual, short talonario, int estilo)
        {
            // Both values come from the ComprobantesApp configuration. They are passed to the
            // reservation as the responsible and the user.
            string responsable = PathHelper.ObtenerValorConfig("RentividadStock", "ComproReponsable", PathHelper.ConfigType.ComprobantesApp);
            string comproUsuario = PathHelper.ObtenerValorConfig("RentividadStock", "ComproUsuario", PathHelper.ConfigType.ComprobantesApp);
            string compro;

            // A generated number with an explicit code requires that code to exist in
            // Talonarios_Estilos with this estilo. Without a code, one is reserved from the
            // talonario.
            if (esGenerado)
            {
                if (!string.IsNullOrWhiteSpace(codigo))
                {
                    // The code is trimmed and upper-cased before the lookup, so " abc" is checked
                    // as ABC.
                    compro = codigo.Trim().ToUpper();
                    if (!await db.Talonarios_Estilos.AnyAsync(te => te.Compro == compro && te.Estilonro == estilo))
                        return (string.Empty, false, $"El comprobante '{compro}' no existe.");
                }
                else
                {
                    // The attempt bounds come from parameters with defaults of 99 and 1, and are
                    // cast to int for the reservation.
                    var hasta = SistemaHelper.ObtenerParametroDouble("RentividadStock-GenComproHastaIntentos", 99, ListaParametros);
                    var desde = SistemaHelper.ObtenerParametroDouble("RentividadStock-GenComproDesdeIntentos", 1, ListaParametros);
                    if (!TalonariosHelper.Tryget_comprobante_disponible_y_reservar(
                        db, talonario, estilo, resp: responsable, a_usuario: comproUsuario,
                        out string comproTemp, vecesDesde: (int)desde, vecesHasta: (int)hasta))
                        return (string.Empty, false, "No se pudo reservar un comprobante disponible.");
                    compro = comproTemp;
                }
            }
            else
            {
                // A manual number is required and may have at most 6 characters after trimming.
                // For example, " 1234567 " has 7 and is refused.
                if (string.IsNullOrWhiteSpace(manual))
                    return (string.Empty, false, "Indique el número de comprobante manual.");
                if (manual.Trim().Length > 6)
                    return (string.Empty, false, "El comprobante manual no puede exceder 6 caracteres.");
                compro = manual.Trim().ToUpper();
            }

            // Success returns the code with the esGenerado flag unchanged and no message.
            return (compro, esGenerado, null);
        }
        #endregion
}
