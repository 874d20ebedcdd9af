using System.Text.RegularExpressions;
using Comunes;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.ComprobantesCon;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// El armado y el grabado de la nota de débito que resume un rechazo de cheque. Lo usan tanto el rechazo de un cheque de un
    /// cobro como el rechazo de un cheque de un pago a cuenta, para que las dos notas se armen igual.
    /// </summary>
    public static class RechazoChequeNotaDebitoHelper
    {
        /// <summary>
        /// Una cuenta del plan es imputable si tiene 12 caracteres y no termina en el bloque 0000.
        /// </summary>
        public static bool EsImputable(string cuenta)
        {
            // Null is treated as empty and surrounding spaces are ignored.
            string c = (cuenta ?? string.Empty).Trim();

            // For example, 110101010001 can take postings, while 110101010000 is a grouping
            // account. Any length other than 12 can't take postings.
            return c.Length == 12
                && !c.EndsWith("0000", StringComparison.Ordinal);
        }

        /// <summary>El libro de IVA "Ninguno" del comprobante: con él los precios van sin IVA.</summary>
        private const short LibIvaNinguno = 3;

        /// <summary>
        /// La cuenta de ingreso o de egreso de un artículo. No es del artículo sino de su tipo de movimiento (<c>Tipomov</c>):
        /// <c>Ctaegr</c> para compras y <c>Ctaing</c> para ventas.
        /// </summary>
        public static async Task<string> CuentaArticuloAsync(
            SabioDbContext.SabioDbContext db, string codArt, bool esCompras, CancellationToken ct = default)
        {
            // Null when the article doesn't exist or has no movement type.
            return await (from a in db.Articulos.AsNoTracking()
                          join t in db.Tipomov.AsNoTracking() on a.Tipmov equals t.Numero
                          where a.Codigo == codArt
                          select esCompras ? t.Ctaegr : t.Ctaing)
                .FirstOrDefaultAsync(ct);
        }

        /// <summary>
        /// Arma el request de la nota de débito del rechazo: el renglón del artículo de rechazo, el del gasto si lo hay, el número
        /// manual si el comprobante se numera a mano, y la letra y el talonario cuando se numera solo.
        /// </summary>
        public static async Task<(GrabarVenComRequest? Request, string? Error)> ArmarAsync(
            SabioDbContext.SabioDbContext db, ComprobanteConfigDTO config, string codigo, int ctacte,
            decimal monto, string observ, string codArt, string cuentaRenglon,
            RechazoGastoDTO gasto, int turnoCaja, string? nroManual, short usuario, CancellationToken ct = default)
        {
            var art = await db.Articulos.AsNoTracking()
                .Where(a => a.Codigo == codArt)
                .Select(a => new { a.Codigo, a.Iva, a.Impint, a.Presen, a.Muestk })
                .FirstOrDefaultAsync(ct);

            if (art is null)
                return (null, $"No se encontró el artículo de rechazo {codArt}. Revisá el parámetro CodArt del caso de uso.");

            var regiva = await db.Cuentas.AsNoTracking().Where(c => c.Numint == ctacte).Select(c => c.Regiva).FirstOrDefaultAsync(ct);
            var compRegiva = await db.Comprobantes.AsNoTracking().Where(c => c.Codigo == codigo).Select(c => c.Libiva).FirstOrDefaultAsync(ct);
            // Prices go without VAT when the customer's VAT regime is 1, when the document's VAT
            // book is "Ninguno", or when the regime's Disiva flag is set. A missing flag counts as
            // false.
            bool precioSinIva = regiva == 1 || compRegiva == LibIvaNinguno
                || (await db.Regiva.AsNoTracking().Where(r => r.Numero == regiva).Select(r => r.Disiva).FirstOrDefaultAsync(ct) ?? false);

            var lineas = new List<GrabarVenComLineaDTO>
            {
                new()
                {
                    Orden = 1,
                    Codart = art.Codigo.Trim(),
                    Descri = observ,
                    Cantid = 1m,
                    Preuni = monto,
                    Iva = config.EsPresupuesto ? 0m : (art.Iva ?? 0m),
                    Impint = art.Impint ?? 0m,
                    Presen = art.Presen > 0 ? (decimal)art.Presen : 1m,
                    DiscriminaIva = precioSinIva,
                    MueveStock = art.Muestk ?? false,
                    Cuenta = string.IsNullOrWhiteSpace(cuentaRenglon) ? null : cuentaRenglon.Trim()
                }
            };

            // El gasto por rechazo va como segundo renglón de la misma nota de débito.
            if (gasto is not null)
            {
                string codGasto = (gasto.CodigoArticulo ?? string.Empty).Trim();
                // Neto is preferred, and Total is only used when Neto is zero or negative.
                decimal suGasto = gasto.Neto > 0 ? gasto.Neto : gasto.Total;

                // A fee with no article or no positive amount stops the whole note instead of
                // being dropped.
                if (codGasto.Length == 0 || suGasto <= 0)
                    return (null, "Para el gasto por rechazo cargá el artículo y el monto.");

                var artGasto = await db.Articulos.AsNoTracking()
                    .Where(a => a.Codigo == codGasto)
                    .Select(a => new { a.Codigo, a.Iva, a.Muestk })
                    .FirstOrDefaultAsync(ct);

                if (artGasto is null)
                    return (null, $"No se encontró el artículo de gasto {codGasto}.");

                decimal ivaGasto = config.EsPresupuesto ? 0m : (artGasto.Iva ?? 0m);

                // When prices include VAT, the fee is grossed up and rounded to two decimals. For
                // example, 100 at 21% gives 121.00.
                lineas.Add(new GrabarVenComLineaDTO
                {
                    Orden = 2,
                    Codart = artGasto.Codigo.Trim(),
                    Descri = "Gasto por Rechazo",
                    Cantid = 1m,
                    Preuni = precioSinIva ? suGasto : Math.Round(suGasto * (1m + ivaGasto / 100m), 2, MidpointRounding.AwayFromZero),
                    Iva = ivaGasto,
                    DiscriminaIva = precioSinIva,
                    MueveStock = artGasto.Muestk ?? false
                });
            }

            string? nroManualOut = null;
            if (config.EsTipnumIngresado)
            {
                string m = (nroManual ?? string.Empty).Trim();
                var rx = Regex.Match(m, @"^(\d{4})-?(\d{8})$");
                // This accepts four digits and eight digits, with an optional dash between them. A
                // zero in either part is rejected. The number is normalized, so 000100000005
                // becomes 0001-00000005.
                if (!rx.Success || (int.Parse(rx.Groups[1].Value) == 0 || int.Parse(rx.Groups[2].Value) == 0))
                    return (null, $"La {codigo} se numera a mano: cargá el número con el formato 0000-00000000.");
                nroManualOut = $"{rx.Groups[1].Value}-{rx.Groups[2].Value}";
            }

            // La letra de la nota de débito sale del cliente: una Factura A a un Responsable Inscripto lleva nota de débito A, y una B lleva B.
            string? letra = await ComprobanteLetraTalonarioHelper.ResolverLetraAsync(db, codigo, config.Tipo, ctacte);
            short talonario = 0;

            if (!config.EsTipnumIngresado)
            {
                var candY = await ComprobanteLetraTalonarioHelper.ListarTalonariosAsync(db, codigo, letra, false);
                var usr = await db.Usuarios.AsNoTracking()
                    .Where(x => x.Numero == usuario)
                    .Select(x => new { x.Ptovta, x.Deposi })
                    .FirstOrDefaultAsync(ct);

                talonario = await ComprobanteLetraTalonarioHelper.SugerirTalonarioAsync(
                    db, candY, usr?.Ptovta ?? (short)0, usr?.Deposi ?? (short)0, config.TalonarioPorDefecto, true);

                // Zero means no suitable book was found. The note can't be numbered automatically,
                // so it stops here.
                if (talonario == 0)
                    return (null, $"No hay un talonario para la {codigo}" + (string.IsNullOrWhiteSpace(letra) ? "" : $" letra {letra}")
                        + ". Configuralo en el comprobante y volvé a rechazar.");

                // La letra que se manda es la del talonario elegido, si la tiene.
                letra = candY.FirstOrDefault(t => t.Numero == talonario)?.Letra ?? letra;
            }

            var req = new GrabarVenComRequest
            {
                CodigoComprobante = codigo,
                Cabecera = new GrabarVenComCabeceraDTO
                {
                    Cuenta = ctacte,
                    Fecha = DateTime.Today,
                    Moneda = 1,
                    Tasa = 1m,
                    Lispre = 1,
                    Deposito = config.DepositoXDef > 0 ? (short)config.DepositoXDef : config.DepositoUsuario > 0 ? config.DepositoUsuario : (short)1,
                    Cencos = 1,
                    Forpag = 2,
                    Obsolmedorn = observ,
                    Talonario = talonario,
                    TalonarioLetra = string.IsNullOrWhiteSpace(letra) ? null : letra,
                    NroComprobanteManual = nroManualOut,
                    TurnoCaja = turnoCaja
                },
                Lineas = lineas
            };
            return (req, null);
        }

        /// <summary>
        /// El turno de la caja abierta (sin fecha de cierre) sobre la que el usuario tiene permiso; 0 si no hay ninguna.
        /// Con <paramref name="caja"/> mayor que cero sólo se mira esa caja.
        /// </summary>
        public static async Task<int> ObtenerTurnoCajaAbiertaAsync(
            SabioDbContext.SabioDbContext db, ISistemaConfigService sistemaConfigService, string alias, short caja)
        {
            // Lowest till first and, within a till, the most recent movement first. The first
            // permitted open shift wins.
            foreach (var mc in await db.Movcajas.AsNoTracking()
                .Where(mc => mc.Feccie == null && (caja <= 0 || mc.Nrocaj == caja))
                .OrderBy(mc => mc.Nrocaj).ThenByDescending(mc => mc.Nromov)
                .Select(mc => new { mc.Nrocaj, mc.Nromov })
                .ToListAsync())
            {
                if (await sistemaConfigService.TienePermisoCajaAsync(alias, mc.Nrocaj))
                    return mc.Nromov;
            }

            // Zero means no open till the user may use.
            return 0;
        }

        // ------------------------------------------------------------------
        // El grabado
        // ------------------------------------------------------------------

        /// <summary>
        /// Graba la nota de débito con el motor de comprobantes dentro de la transacción del llamador.
        /// <para>
        /// Si el talonario se numera con su generador local (<c>GEN_TAL{talonario}</c>), se lee el generador antes de grabar; si el
        /// grabado falla o la nota queda sin CAE y el generador avanzó exactamente uno, el número se agrega a
        /// <paramref name="tomados"/> para que el llamador pueda devolverlo.
        /// </para>
        /// </summary>
        public static async Task<GrabarVenComResponse> GrabarEnTransaccionAsync(
            IComprobantesContablesService motor, IPkSequenceService pkSequenceService, SabioDbContext.SabioDbContext db,
            GrabarVenComRequest request, List<NumeroTalonarioTomado> tomados, CancellationToken ct,
            string queGraba = "del rechazo", Func<int, Task>? antesDelCae = null)
        {
            short talonario = request.Cabecera.Talonario;
            string? generador = null;
            int? antes = null;

            // Manually numbered notes never touch the generator, so there is nothing to track.
            if (talonario > 0 && string.IsNullOrEmpty(request.Cabecera.NroComprobanteManual))
            {
                var elafox = await db.Talonarios.AsNoTracking()
                    .Where(t => t.Numero == talonario)
                    .Select(t => new { t.Concae, t.Escaea })
                    .FirstOrDefaultAsync(ct);

                // The local generator is read when the book is unknown, is not CAE-enabled, or is
                // CAEA-enabled.
                if (elafox is null || !(elafox.Concae ?? false) || (elafox.Escaea ?? false))
                {
                    generador = $"GEN_TAL{talonario}";
                    // A failed read leaves the value null, which only disables giving the number
                    // back; the save still goes ahead.
                    try { antes = await pkSequenceService.PeekByNameAsync(db, generador, ct); }
                    catch (Exception ex) { MyLogger.logger.Warning(ex, "No se pudo leer {Generador} antes de la ND {Codigo}.", generador, request.CodigoComprobante); }
                }
            }

            GrabarVenComResponse response;
            try
            {
                response = await motor.GrabarComprobanteVentaEnTransaccionAsync(request, db, antesDelCae);
            }
            catch (Exception)
            {
                // The number is recorded before rethrowing, so the caller can give it back after
                // the failed save.
                await RegistrarTomadoAsync();
                throw;
            }

            // The number is recorded whenever there is no CAE, even if the save succeeded. The
            // caller may still roll back the transaction and need it returned.
            if (string.IsNullOrEmpty(response.Cae))
            {
                await RegistrarTomadoAsync();
            }

            // Success without a positive entry number is also treated as failure.
            if (!response.Success || response.NumeroAsiento <= 0)
            {
                // Detail comes from the first source that has one: the error detail, then the
                // first validation error, then the first field error.
                string detalle = response.Error?.Detail
                    ?? response.ErroresValidacion.FirstOrDefault()
                    ?? response.ErroresCampos.FirstOrDefault()?.Mensaje
                    ?? "el motor de comprobantes no dijo por qué.";
                throw new InvalidOperationException(
                    $"No se grabó la {request.CodigoComprobante} {queGraba}: {detalle}");
            }

            return response;

            async Task RegistrarTomadoAsync()
            {
                // Nothing is recorded when no generator was read before saving, or when that read
                // failed.
                if (antes is not int numeroAntes || generador is null)
                    return;

                try
                {
                    int despues = await pkSequenceService.PeekByNameAsync(db, generador, ct);
                    // The number counts as ours only if the generator advanced by exactly one
                    // during the save. Any other jump means someone else also drew numbers, and
                    // returning ours could collide.
                    if (despues == numeroAntes + 1)
                        tomados.Add(new NumeroTalonarioTomado(generador, numeroAntes));
                }
                catch (Exception ex)
                {
                    MyLogger.logger.Warning(ex, "No se pudo leer {Generador} después de la ND {Codigo}.", generador, request.CodigoComprobante);
                }
            }
        }

        /// <summary>
        /// Si la nota tiene un CAE autorizado: un CAEA no cuenta.
        /// </summary>
        public static bool CaeAutorizado(GrabarVenComResponse? nd) =>
            nd is not null && !string.IsNullOrEmpty(nd.Cae) && !nd.EsCaea;

        /// <summary>
        /// El mensaje de la falla para el operador. Si ARCA ya autorizó el CAE se le pide que no vuelva a rechazar; si se cortó la
        /// confirmación se le pide que revise antes de reintentar.
        /// </summary>
        public static string MensajeFalla(Exception ex, string codigo, GrabarVenComResponse? ndConCae, bool confirmando)
        {
            // Once a CAE (not a CAEA) has been issued, the note exists fiscally. Rejecting again
            // would issue a second one.
            if (CaeAutorizado(ndConCae))
                return $"ARCA autorizó la {codigo} {ndConCae!.Nrocom} (CAE {ndConCae.Cae}) pero el rechazo no se pudo grabar " +
                    $"({ex.Message}). No lo vuelvas a rechazar: avisá a soporte con el número y el CAE.";
            if (confirmando)
                return "Se cortó la conexión al confirmar el rechazo y no se sabe si quedó grabado. " +
                    "Fijate en la consulta antes de volver a rechazar el cheque.";
            // InvalidOperationException messages here are already written for the operator, so
            // they are shown as they are.
            return ex is InvalidOperationException ? ex.Message : "No se pudo rechazar el cheque: " + ex.Message;
        }

        /// <summary>
        /// Devuelve al generador los números tomados, de atrás para adelante, sólo si el generador no avanzó desde entonces.
        /// </summary>
        public static async Task DevolverNumerosAsync(
            IPkSequenceService pkSequenceService, SabioDbContext.SabioDbContext db,
            IReadOnlyList<NumeroTalonarioTomado> tomados, string queGraba)
        {
            // Numbers go back newest first. Each generator is reset only while it still reads
            // exactly one past the taken number. So if several numbers came from the same
            // generator, each check sees the state left by the one before it. If any other process
            // has since moved the generator, that number stays consumed. For example, with an
            // entry of 42 and a generator reading 43, the generator is set to 41.
            for (int i = tomados.Count - 1; i >= 0; i--)
            {
                var t = tomados[i];
                try
                {
                    int actual = await pkSequenceService.PeekByNameAsync(db, t.Generador, default);
                    // If the generator has moved on, resetting it would hand out numbers already
                    // used by later documents, so it is left alone.
                    if (actual == t.Numero + 1)
                        await pkSequenceService.SetByNameAsync(db, t.Generador, t.Numero - 1, default);
                }
                catch (Exception ex)
                {
                    // A number that can't be returned is only logged, so the remaining entries are
                    // still tried.
                    MyLogger.logger.Warning(ex, "{QueGraba}: no se pudo devolver el número {Numero} a {Generador}.", queGraba, t.Numero, t.Generador);
                }
            }
        }
    }
}
