/*
 * Saves a settlement once: it opens a context for the alias, resolves the use case and runs one
 * attempt object through the context's execution strategy, which may call that attempt again. The
 * attempt keeps the state that both the retries and the caller read: the talonario numbers taken,
 * the saved result and whether commit was reached. Each attempt resets that state, opens a
 * transaction, lets the caller's armar delegate build the request, saves it through the helper,
 * commits and then resolves the print settings. After a failed result, the caller returns the
 * numbers only when commit was never reached and no CAE was authorized.
 */
using SabioAPI.Services.Domain;
using Comunes;

using Microsoft.EntityFrameworkCore;


using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Liquidaciones;

using SabioDbContext;

namespace SabioAPI.Services.Liquidaciones;

public partial class LiquidacionesService:ServiceErrorBase,ILiquidacionesService
{
    /// <summary>
    /// Una grabación de la liquidación: resuelve el caso de uso, corre el intento con la estrategia de
    /// reintentos del contexto y, si falló antes de confirmar y sin CAE autorizado, devuelve los números
    /// de talonario tomados.
    /// </summary>
    private async Task<LiquiGrabacionResponseDTO> GrabarUnaVezAsync(string alias, string useCase, string form,
        Func<SabioDbContext.SabioDbContext, LiquiCasoDeUso, string, Task<(ArmadoLiquidacion, string)>> armar)
    {
        try
        {
            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            // A missing use case returns its error before any transaction is opened.
            var (caso, error) = await GetCasoDeUsoLiquidacionAsync(db, useCase, form);
            if (caso == null) return new LiquiGrabacionResponseDTO { Success = false, Error = error };

            var intento = new IntentoGrabacion
            {
                db = db, useCase = useCase, armar = armar, caso = caso, @alias = alias,
                servicios = (_comprobantesContablesService, _pkSequenceService), tomados = []
            };
            // The execution strategy may run GrabarAsync more than once, so the fields read from
            // intento afterwards describe the last attempt only.
            var resultado = await db.Database.CreateExecutionStrategy().ExecuteAsync(intento.GrabarAsync);
            // Once confirmando is true, the save may already be persisted, so its numbers are
            // kept. An authorized CAE likewise means the voucher exists outside this database.
            if (!resultado.Success && !intento.confirmando && !RechazoChequeNotaDebitoHelper.CaeAutorizado(intento.grabado))
                await RechazoChequeNotaDebitoHelper.DevolverNumerosAsync(_pkSequenceService, db, intento.tomados, $"Liquidación {useCase}");
            return resultado;
        }
        catch (Exception ex)
        {
            // Catches exceptions not handled inside the attempt, such as context creation,
            // use-case lookup or returning numbers, and reports them as a generic 500 error.
            MyLogger.logger.Error(ex, "Liquidaciones: grabación de la liquidación {UseCase}", useCase);
            return new LiquiGrabacionResponseDTO { Success = false, Error = CreateGenericError("No se pudo grabar la liquidación.", ex, 500) };
        }
    }

    /// <summary>Estado de un intento de grabar la liquidación: lo que queda preparado adentro de
    /// la transacción y que el llamador necesita después (los VenCom tomados, lo grabado y si
    /// se llegó a confirmar).</summary>
    private sealed class IntentoGrabacion
    {
        /// <summary>
        /// The caller must assign every null! field before GrabarAsync runs.
        /// </summary>
        public SabioDbContext.SabioDbContext db = null!;
        public string useCase = string.Empty;
        public Func<SabioDbContext.SabioDbContext, LiquiCasoDeUso, string, Task<(ArmadoLiquidacion? Armado, string Motivo)>> armar = null!;
        public LiquiCasoDeUso caso = null!;
        public string? @alias;
        public (IComprobantesContablesService Motor, SabioAPI.Interfaces.IPkSequenceService Secuencias) servicios;
        public List<NumeroTalonarioTomado> tomados = null!;
        public GrabarVenComResponse? grabado;
        /// <summary>True desde que se va a confirmar la transacción: si algo falla a partir de
        /// ahí, no se sabe si la liquidación quedó grabada.</summary>
        public bool confirmando;

        public async Task<LiquiGrabacionResponseDTO> GrabarAsync()
        {
            // Clearing the tracked entities and the per-attempt state lets a retry start clean
            // instead of reusing entities or numbers from a failed run.
            tomados.Clear();
            confirmando = false;
            grabado = null;
            db.ChangeTracker.Clear();

            await using var transaction = await db.Database.BeginTransactionAsync();
            try
            {
                var (armado, motivo) = await armar(db, caso, @alias!);
                // A null build result means the case cannot be settled. The reason is returned as
                // a parameter error and nothing is written.
                if (armado == null)
                {
                    await transaction.RollbackAsync();
                    return new LiquiGrabacionResponseDTO
                    {
                        Success = false,
                        Error = CreateParameterError(motivo)
                    };
                }

                // The list tomados is passed in so the numbers taken here end up where the caller
                // can return them. The callback marks the items as settled with the resulting
                // asiento, inside the same transaction.
                grabado = await RechazoChequeNotaDebitoHelper.GrabarEnTransaccionAsync(
                    servicios.Motor,
                    servicios.Secuencias,
                    db,
                    armado.Request,
                    tomados,
                    CancellationToken.None,
                    "de la liquidación",
                    asiento => MarcarLiquidadoAsync(db, armado, asiento));

                // Set just before commit, so a failure during CommitAsync is reported as an
                // uncertain outcome rather than a clean failure.
                confirmando = true;
                await transaction.CommitAsync();

                // La impresión tras grabar sale de la configuración del comprobante y su talonario.
                var impresion = await SabioAPI.Services.Comprobantes.ImpresionTrasGrabarHelper.ResolverAsync(
                    db, armado.Request.CodigoComprobante, armado.Request.Cabecera.Talonario);

                return new LiquiGrabacionResponseDTO
                {
                    Asiento = grabado.NumeroAsiento,
                    Compro = armado.Request.CodigoComprobante,
                    Nrocom = grabado.Nrocom ?? string.Empty,
                    Total = grabado.Total,
                    Cae = grabado.Cae,
                    SeImprime = impresion?.Imprime,
                    PreguntaSiImprime = impresion?.Preguntar ?? false
                };
            }
            catch (Exception ex)
            {
                // Rollback can fail too, for example after a lost connection. It is only logged,
                // so the original error is still the one reported.
                try
                {
                    await transaction.RollbackAsync();
                }
                catch (Exception rollbackEx)
                {
                    MyLogger.logger.Warning(rollbackEx, "Liquidación {UseCase}: falló el rollback.", useCase);
                }

                MyLogger.logger.Error(ex, "No se pudo grabar la liquidación {UseCase} (confirmando {Confirmando}, CAE {Cae})", useCase, confirmando, grabado?.Cae);

                // Message priority: an authorized CAE first, then a failure during commit, then an
                // InvalidOperationException message shown as is, and otherwise a generic prefix
                // plus the exception message.
                string mensaje = RechazoChequeNotaDebitoHelper.CaeAutorizado(grabado)
                    ? $"ARCA autorizó la {grabado!.Nrocom} (CAE {grabado.Cae}) pero se cortó la conexión al confirmarla. "
                      + "No la vuelvas a liquidar: fijate en «En NLP» y, si no está, avisá a soporte con el número y el CAE."
                    : confirmando
                        ? "Se cortó la conexión al confirmar y no se sabe si la liquidación quedó grabada. Fijate en «En NLP» antes de volver a liquidar."
                        : ex is InvalidOperationException
                            ? ex.Message
                            : "Ocurrió un problema al intentar grabar la liquidación. " + ex.Message;

                // ResultadoIncierto is true only when the failure happened after commit had begun.
                return new LiquiGrabacionResponseDTO
                {
                    Success = false,
                    ResultadoIncierto = confirmando,
                    Error = CreateParameterError(mensaje)
                };
            }
        }
    }

}
