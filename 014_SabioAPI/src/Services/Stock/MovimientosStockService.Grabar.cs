/*
 * Saves a stock movement, and optionally its complementary movement, inside one database
 * transaction, then refreshes stock outside it. The order is: voucher numbers, NROINT reservation,
 * header, detail lines, dispatch moves, the complementary header and lines, log, and commit. Any
 * failure returned along the way leaves the transaction uncommitted, so disposing it discards the
 * partial writes. Thrown exceptions are rolled back explicitly and recorded as cancelled. The
 * stock refresh runs only after commit, so its failure never undoes a saved movement.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Stock.MovimientosStock;
using SabioDbContext;

namespace SabioAPI.Services.Stock;

public partial class MovimientosStockService : IMovimientosStockService
{
    // Transacción atómica línea por línea. NROINT se reserva con la secuencia compartida
    // dentro de la misma transacción.
    private async Task<ResultadoGrabado> GrabarEnTransaccionAsync(
        SabioDbContext.SabioDbContext db,
        GrabarMovStockRequest request,
        ComprobanteStockConfigDTO config,
        string codigoComprobante,
        DateTime fecha,
        short deposito,
        string observ,
        short respon,
        int? nrodep,
        List<MovStockLineaDTO> lineas,
        string alias)
    {
        await using var transaccion = await db.Database.BeginTransactionAsync();
        // Declared outside the try so the catch block can log the reserved number, which is still
        // 0 if the failure happens before step 3.
        var nroint = 0;
        try
        {
            // ── 1. Número, adentro de la transacción.
            var (nrocom, imprimirActual, errorNro) = await GenerarProximoComprobanteAsync(
                codigoComprobante, config.EsGenerado, request.NrocomManual, db,
                config.Estilo, request.Talonario);
            // An early return here or below skips CommitAsync, so disposing the transaction
            // through await using rolls back anything already saved.
            if (errorNro is not null) return ResultadoGrabado.Fallo(errorNro);

            // ── 2. Comprobante complementario (config.CodigoContra).
            var contra = (config.CodigoContra ?? string.Empty).Trim();
            // A complementary code that matches the voucher's own code is ignored,
            // case-insensitively. For example, CodigoContra " tr " trims to "tr", which equals
            // "TR", so no complementary movement is written.
            var grabaContra = contra.Length > 0 && !string.Equals(contra, codigoComprobante, StringComparison.OrdinalIgnoreCase);
            string? nrocomContra = null;
            string? sigstkContra = null;
            var imprimirContra = false;
            if (grabaContra)
            {
                // El estilo sale del propio comprobante complementario. Un error aquí cancela
                // toda la transacción, igual que GenerarNrocomAsync devolviendo errorNro.
                var estiloContraCombo = await db.Comprobantes.AsNoTracking()
                    .Where(c => c.Codigo == contra)
                    .Select(c => new { c.Tipnum, c.Estilo, c.Sigstk })
                    .FirstOrDefaultAsync();
                if (estiloContraCombo is null)
                    return ResultadoGrabado.Fallo("No encontré el comprobante de destino.");
                var (nrocomContraCalculado, imprimirContraCalculado, errorNroContra) = await GenerarProximoComprobanteAsync(
                    contra, true, null, db,
                    estiloContraCombo.Estilo.GetValueOrDefault(), request.TalonarioContra);
                // The complementary voucher's stock sign is kept so that step 5b can give its
                // lines that sign instead of the main voucher's.
                sigstkContra = estiloContraCombo.Sigstk;
                if (errorNroContra is not null) return ResultadoGrabado.Fallo(errorNroContra);
                nrocomContra = nrocomContraCalculado;
                imprimirContra = imprimirContraCalculado;
            }

            // ── 3. Reserva de NROINT dentro de la transacción.
            // - Header único (sin contra): GetNextAsync<Mov_ArticulosModel>.
            // - Header + contra: ReservarBloqueAsync(blockSize: 2) — NROINT para el header y
            //   NROINT+1 para el contra.
            var nrointContra = 0;
            if (grabaContra)
            {
                // Reserving two consecutive numbers keeps the pair adjacent. For example, a block
                // starting at 500 gives the header 500 and the complementary 501.
                nroint = await _pkSequenceService.ReservarBloqueAsync(db, "GEN_NUM_MOV_ARTICULOS", 2);
                nrointContra = nroint + 1;
            }
            else
            {
                nroint = await _pkSequenceService.GetNextAsync<Mov_ArticulosModel>(db);
            }

            // ── 4. Header. FECMOD y HORMOD se llenan con la fecha de grabación.
            var ahoraGrabacion = DateTime.Now;
            db.Mov_Articulos.Add(new Mov_ArticulosModel
            {
                Nroint = nroint,
                Fecha = fecha,
                Compro = codigoComprobante,
                Nrocom = nrocom,
                Deposi = deposito,
                Observ = observ,
                Respon = respon,
                Nrocon = grabaContra ? nrointContra : nroint,
                Intdep = nroint,
                Nrodep = nrodep,
                Fecmod = ahoraGrabacion.Date,
                Hormod = ahoraGrabacion.TimeOfDay,
            });
            // Flushes the header inside the transaction before the detail lines are built.
            await db.SaveChangesAsync();

            // ── 4b. Línea por línea en el mismo tx: si una línea falla se cancela todo el registro.
            var lineasGrabadas = new List<(MovStockLineaDTO Linea, int IntdepReal, int Ubicar, int Nroser)>();
            foreach (var linea in lineas)
            {
                // Main lines use the source depot and this header's NROINT. They receive
                // grabaContra, no linked INTDEP and no sign override. The returned INTDEP,
                // position and serial number are kept for the matching complementary line.
                var (intdepReal, ubicar, nroser, errorDetalle) = await ArmarDetalleAsync(db, linea, config, deposito, nroint, grabaContra, 0, null);
                if (errorDetalle is not null) return ResultadoGrabado.Fallo(errorDetalle);
                lineasGrabadas.Add((linea, intdepReal, ubicar, nroser));
            }
            // A single save flushes every detail line, and only after all of them have been built
            // without error.
            await db.SaveChangesAsync();

            // ── 5. Mover el despacho de cada línea cuando hay contra y el comprobante descuenta stock.
            if (grabaContra && string.Equals(config.SignoStock, "-", StringComparison.Ordinal))
            {
                foreach (var item in lineasGrabadas)
                {
                    var errorDespacho = await MoverDespachoAsync(
                        db,
                        item.Linea.Codart.Trim(),
                        (int)item.Linea.Cantidad,
                        deposito,
                        request.DepositoDestino);
                    if (errorDespacho is not null) return ResultadoGrabado.Fallo(errorDespacho);
                }
            }

            // ── 5b. Header y líneas del comprobante contra, con DEPOSI = depósito destino e
            // INTDEP = 0. El signo del stock de la línea se toma del comprobante complementario.
            if (grabaContra)
            {
                var ubicarContra = 0;
                if (config.VerUbicacionXLinea)
                {
                    // Takes the lowest-numbered position of the destination depot.
                    // FirstOrDefaultAsync yields 0 when the depot has none, and the check below
                    // then rejects it.
                    ubicarContra = await db.Ubicaciones_Art.AsNoTracking()
                        .Where(u => u.Deposi == request.DepositoDestino)
                        .OrderBy(u => u.Numero)
                        .Select(u => u.Numero)
                        .FirstOrDefaultAsync();
                    if (ubicarContra <= 0)
                        return ResultadoGrabado.Fallo("El depósito de destino no tiene posiciones.");
                }

                db.Mov_Articulos.Add(new Mov_ArticulosModel
                {
                    Nroint = nrointContra,
                    Fecha = fecha,
                    Compro = contra,
                    Nrocom = nrocomContra!,
                    Deposi = request.DepositoDestino,
                    Observ = observ,
                    Respon = respon,
                    Nrocon = nrointContra,
                    Intdep = 0,
                    Nrodep = nrodep,
                    Fecmod = ahoraGrabacion.Date,
                    Hormod = ahoraGrabacion.TimeOfDay,
                });
                await db.SaveChangesAsync();

                foreach (var item in lineasGrabadas)
                {
                    var lineaContra = new MovStockLineaDTO
                    {
                        Codart = item.Linea.Codart,
                        Descri = item.Linea.Descri,
                        Cantidad = item.Linea.Cantidad,
                        Ubicar = ubicarContra > 0 ? ubicarContra : item.Ubicar,
                        Stkfis = item.Linea.Stkfis,
                        Serial = item.Linea.Serial,
                        Nroser = item.Nroser
                    };
                    var (_, _, _, errorContra) = await ArmarDetalleAsync(
                        db, lineaContra, config, request.DepositoDestino, nrointContra, false, item.IntdepReal, sigstkContra);
                    if (errorContra is not null) return ResultadoGrabado.Fallo(errorContra);
                }
                await db.SaveChangesAsync();
            }

            // ── 6. Log + commit + recalculo stock.
            var operacion = $"COMPRO: {codigoComprobante}\r\nNROCOM: {nroint}\r\nDEPOSI: {deposito}\r\nOBSERV: {observ}\r\nCTRCOM: {nrointContra}";
            await _useCaseEventLogService.AppendLogForCurrentRequestAsync(db, respon, operacion, nroint);
            // Committing before the stock refresh means the movement stays saved even if
            // InvalidarStockAsync throws.
            await transaccion.CommitAsync();
            try
            {
                await InvalidarStockAsync(db, alias, lineas, deposito,
                    grabaContra ? request.DepositoDestino : (short)0);
            }
            catch (Exception exStock)
            {
                // Refresh errors are only logged, and the method still returns success.
                Comunes.MyLogger.logger.Error(exStock, "MovimientosStockService.GrabarEnTransralsaRensync");
            }

            var resultado = new ResultadoGrabado { Nroint = nroint, Nrocom = nrocom,
                NrointContra = nrointContra,
                NrocomContra = nrocomContra,
                Imprimir = imprimirActual,
                ImprimirContra = imprimirContra };
            return resultado;
        }
        catch (Exception ex)
        {
            // Si es un InvalidOperationException, el mensaje trae la explicación para el usuario.
            await transaccion.RollbackAsync();
            Comunes.MyLogger.logger.Error(ex, "MovimientosStockService.GrabarEnTransralsaRensync");
            // Messages from InvalidOperationException are shown to the user as they are. Any other
            // exception produces a generic retry message.
            var mensajeFallo = ex is InvalidOperationException
                ? ex.Message
                : "No se pudo grabar el movimiento. Probá de nuevo.";
            // Records the cancellation with the same message returned to the caller, outside the
            // rolled-back transaction since only alias is passed.
            await RegistrarLogCanceladoAsync(alias, respon, codigoComprobante, observ, nroint, mensajeFallo);
            return ResultadoGrabado.Fallo(mensajeFallo);
        }
    }
}
