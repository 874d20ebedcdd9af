/*
 * Builds year-end entries from posted journal lines and, unless only a preview is asked for, saves
 * them. ProcesarAsync reads the company's configuration through ObtenerConfigAsync and resolves
 * the responsible user. It then calls ArmarAsientoAsync once for regular accounting, and again for
 * budget accounting when the period has budget lines. Each call sums balances per account with
 * LeerSaldosAsync, turns them into an entry with ADetalle, and may add a mirrored opening entry
 * from Reversar. In Resultado mode the entry zeroes result accounts into the configured result
 * account; otherwise it zeroes the balance-sheet groups and must balance. GrabarAsync numbers and
 * inserts every built entry, optionally moves the accounting period, and logs the use case inside
 * one transaction.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Contabilidad;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using System.Security.Claims;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Asientos de fin y apertura de ejercicio.
    ///
    /// Los saldos se leen de DETASIENTOS.
    /// </summary>
    public class CierreEjercicioService : ServiceErrorBase, ICierreEjercicioService
    {
        /// <summary>
        /// The factory creates a context for one company alias; each public method opens its own
        /// context and disposes it.
        /// </summary>
        private ISabioDbContextFactory _dbFactory;
        private IHttpContextAccessor _httpContextAccessor;
        private ISistemaConfigService _sistemaConfigService;
        private IPkSequenceService _pkSequenceService;
        private IUseCaseEventLogService _useCaseEventLogService;

        public CierreEjercicioService(
            ISabioDbContextFactory sabioDbContextFactory,
            IHttpContextAccessor httpContextAccessor,
            ISistemaConfigService sistemaConfigService,
            IPkSequenceService pkSequenceService,
            IUseCaseEventLogService useCaseEventLogService)
        {
            _dbFactory = sabioDbContextFactory;
            _httpContextAccessor = httpContextAccessor;
            _sistemaConfigService = sistemaConfigService;
            _pkSequenceService = pkSequenceService;
            _useCaseEventLogService = useCaseEventLogService;
        }

        /// <summary>Tipo de asiento de apertura.</summary>
        private const short TipoAsientoApertura = 3;
        /// <summary>
        /// Used for both the closing entry and the result entry, since ArmarAsientoAsync passes it
        /// in either mode; only the opening entry gets TipoAsientoApertura.
        /// </summary>
        private const short TipoAsientoCierre = 4;

        /// <summary>Centro de costo fijo de los renglones.</summary>
        private const short CentroCostoFijo = 1;

        /// <summary>
        /// Appended to the concept of the budget version, so its opening entry also carries it
        /// after the "Apertura de: " prefix.
        /// </summary>
        private const string SufijoPresupuesto = " de contabilidad presupuestaria.";

        /// <summary>Límite de CONCEP en ASIENTOS.</summary>
        private const int LargoConcepto = 250;

        /// <summary>Límite de OBSERV en DETASIENTOS.</summary>
        private const int LargoObservRenglon = 50;

        /// <summary>
        /// Use-case code passed to the event log after the entries are inserted.
        /// </summary>
        private const string CodigoUseCase = "CierreAper";

        // Códigos de cuenta predeterminados para cada grupo

        private const int ActivoPorDefecto = 1;
        private const int PasivoPorDefecto = 2;
        private const int PatrimonioNetoPorDefecto = 3;
        private const string ResultadoPorDefecto = "4";

        /// <summary>
        /// Returns null when there is no HTTP context, no user or no "Alias" claim; callers treat
        /// null or empty as an unidentified company and stop.
        /// </summary>
        private string? ObtenerAlias()
        {
            var httpContext = _httpContextAccessor.HttpContext;
            if (httpContext == null) return null;

            var user = httpContext.User;
            if (user == null) return null;

            return user.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value;
        }

        // =====================================================================
        // CONFIGURACIÓN
        // =====================================================================

        public async Task<CierreEjercicioConfigDTO> ObtenerConfigAsync()
        {
            var dto = new CierreEjercicioConfigDTO();
            var alias = ObtenerAlias();
            if (string.IsNullOrEmpty(alias))
            {
                dto.Success = false;
                dto.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
                return dto;
            }

            try
            {
                var parametros = await _sistemaConfigService.GetParametrosAsync(alias);

                dto.CuentasActivo = EnteroDe(parametros, "CTASACTIVO", ActivoPorDefecto);
                dto.CuentasPasivo = EnteroDe(parametros, "CTASPASIVO", PasivoPorDefecto);
                dto.CuentasPatrimonioNeto = EnteroDe(parametros, "CTASPATNET", PatrimonioNetoPorDefecto);
                dto.CuentasResultado = TextoDe(parametros, "CTASRESULT", ResultadoPorDefecto);
                // Trimmed so padded parameter text still matches Plancuentas exactly; an empty
                // value means no result account is configured and the lookup below is skipped.
                dto.CuentaResultadoEjercicio = TextoDe(parametros, "CTARESEJER", string.Empty).Trim();

                // FECASIENTO holds the current accounting period in Fecha1 and Fecha2; GrabarAsync
                // writes the new period into this same parameter.
                if (parametros.TryGetValue("FECASIENTO", out var periodo))
                {
                    dto.HayPeriodoConfigurado = true;
                    dto.EjercicioDesde = periodo.Fecha1;
                    dto.EjercicioHasta = periodo.Fecha2;
                }

                using var db = _dbFactory.CreateDbContext(alias);

                if (!string.IsNullOrEmpty(dto.CuentaResultadoEjercicio))
                {
                    // Exact match on the account code; a null name marks the account as missing,
                    // which ArmarAsientoAsync rejects in Resultado mode.
                    dto.NombreCuentaResultadoEjercicio = await db.Plancuentas.AsNoTracking()
                        .Where(p => p.Cuenta == dto.CuentaResultadoEjercicio)
                        .Select(p => p.Descri)
                        .FirstOrDefaultAsync();
                    dto.CuentaResultadoEjercicioExiste = dto.NombreCuentaResultadoEjercicio != null;
                }

                dto.UnidadesNegocio = await db.Unidadnegocio.AsNoTracking()
                    .OrderBy(u => u.Nombre)
                    .Select(u => new OpcionCierreDTO { Valor = u.Numero, Texto = u.Nombre })
                    .ToListAsync();

                // A missing or non-numeric UserId claim becomes 0, and then the user's business
                // unit is not looked up.
                var userId = int.TryParse(_httpContextAccessor.HttpContext?.User?.Claims
                    .FirstOrDefault(c => c.Type == "UserId")?.Value, out var uid) ? uid : 0;
                if (userId > 0)
                {
                    dto.UniNegUsuario = await db.Usuarios.AsNoTracking()
                        .Where(u => u.Numero == userId)
                        .Select(u => u.Unineg)
                        .FirstOrDefaultAsync();
                }

                return dto;
            }
            catch (Exception ex)
            {
                // Any failure is logged and reported as a generic error on the DTO rather than
                // thrown.
                MyLogger.logger.Error(ex, "CierreEjercicioService.ObtenerConfigAsync");
                dto.Success = false;
                dto.Error = CreateGenericError("No se pudo leer la configuración del cierre.");
                return dto;
            }
        }

        /// <summary>
        /// Falls back when the code is absent or Numer1 is null; the cast turns the stored number
        /// into the account-group digit used as a prefix.
        /// </summary>
        private static int EnteroDe(IReadOnlyDictionary<string, ParametrosModel> parametros, string codigo, int porDefecto)
        {
            if (!parametros.TryGetValue(codigo, out var p) || !p.Numer1.HasValue) return porDefecto;
            return (int)p.Numer1.Value;
        }

        private static string TextoDe(IReadOnlyDictionary<string, ParametrosModel> parametros, string codigo, string porDefecto)
        {
            // Whitespace-only text counts as missing, so a blank parameter yields the default.
            if (!parametros.TryGetValue(codigo, out var p) || string.IsNullOrWhiteSpace(p.Texto1)) return porDefecto;
            return p.Texto1!;
        }

        // =====================================================================
        // PROCESO
        // =====================================================================

        public async Task<CierreEjercicioResponseDTO> ProcesarAsync(CierreEjercicioRequestDTO request)
        {
            var response = new CierreEjercicioResponseDTO();
            var alias = ObtenerAlias();
            if (string.IsNullOrEmpty(alias))
                return Fallo(response, CreateUnauthorizedError("No se pudo identificar la empresa."));

            // A null request becomes an empty one so the validations below can read its
            // properties.
            request ??= new CierreEjercicioRequestDTO();

            if (string.IsNullOrWhiteSpace(request.Concepto))
                return Fallo(response, CreateParameterError("Por favor ingresá el concepto del asiento."));
            if (request.EjercicioHasta < request.EjercicioDesde)
                return Fallo(response, CreateParameterError("El cierre del ejercicio no puede ser anterior a su inicio."));

            try
            {
                // Reloaded here so the entries use current parameters; a configuration error is
                // passed through unchanged.
                var config = await ObtenerConfigAsync();
                if (!config.Success) return Fallo(response, config.Error);

                using var db = _dbFactory.CreateDbContext(alias);

                // The responsible user comes from the UserId claim and must exist in Usuarios; it
                // is stamped on every entry and on the log.
                var (respon, error) = await ObtenerResponAsync(db);
                if (error != null) return Fallo(response, error);

                var deposi = await db.Usuarios.AsNoTracking()
                    .Where(u => u.Numero == respon)
                    .Select(u => u.Deposi)
                    .FirstOrDefaultAsync();
                // A deposit of 0, including the no-row default of FirstOrDefaultAsync, is replaced
                // by deposit 1.
                if (deposi == 0) deposi = 1;

                var concepto = request.Concepto.Trim();

                // ¿El período tiene movimientos de presupuesto? Si no los tiene no se arma esa versión.
                var hayPresupuesto = await HayMovimientosDePresupuestoAsync(db, request);

                // The regular entry is always built first; if it fails, the budget version is
                // never attempted.
                var real = await ArmarAsientoAsync(db, config, request, concepto, respon, deposi, presupuesto: false);
                if (real.Error != null) return Fallo(response, real.Error);
                response.AsientoReal = real.Asiento;
                response.AsientoApertura = real.Apertura;

                // The budget version is built only when at least one budget line falls in the
                // period; otherwise a warning says only the regular entry is generated.
                if (hayPresupuesto)
                {
                    var presup = await ArmarAsientoAsync(db, config, request, concepto, respon, deposi, presupuesto: true);
                    if (presup.Error != null) return Fallo(response, presup.Error);
                    response.AsientoPresupuesto = presup.Asiento;
                    response.AsientoAperturaPresupuesto = presup.Apertura;
                }
                else
                {
                    response.Advertencias.Add("El período no tiene movimientos de contabilidad presupuestaria: se genera sólo el asiento real.");
                }

                // New period dates are validated only when a full close also rewrites the period,
                // and this happens in preview too, so the preview reports the same errors a save
                // would.
                if (request.Modo == ModoCierreEjercicio.Completo && request.GrabarNuevasFechas)
                {
                    if (request.NuevaFechaDesde == null || request.NuevaFechaHasta == null)
                        return Fallo(response, CreateParameterError("Indicá las fechas del nuevo ejercicio."));
                    if (request.NuevaFechaHasta < request.NuevaFechaDesde)
                        return Fallo(response, CreateParameterError("El cierre del nuevo ejercicio no puede ser anterior a su inicio."));
                    response.Advertencias.Add($"Al grabar, el período contable pasa a ser {request.NuevaFechaDesde:dd/MM/yyyy} – {request.NuevaFechaHasta:dd/MM/yyyy}.");
                }

                // Reaching here means every entry was built; a preview returns them unnumbered,
                // and saving requires a new call with SoloPrevisualizar off, which rebuilds
                // everything.
                response.PuedeGrabar = true;
                if (request.SoloPrevisualizar)
                {
                    response.Mensaje = "Previsualización: todavía no se grabó nada.";
                    return response;
                }

                // Reuses this context so the insert, the period update and the log share one
                // transaction.
                return await GrabarAsync(db, alias, request, response, respon, deposi);
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "CierreEjercicioService.ProcesarAsync");
                return Fallo(response, CreateGenericError("No se pudo generar el asiento."));
            }
        }

        private async Task<CierreEjercicioResponseDTO> GrabarAsync(
            SabioDbContext.SabioDbContext db, string alias, CierreEjercicioRequestDTO request,
            CierreEjercicioResponseDTO response, short respon, short deposi)
        {
            // The retrying execution strategy must wrap a user-started transaction, so the whole
            // delegate, including BeginTransaction, runs inside ExecuteAsync.
            var strategy = db.Database.CreateExecutionStrategy();
            return await strategy.ExecuteAsync(async () =>
            {
                await using var transaction = await db.Database.BeginTransactionAsync();
                try
                {
                    var grabados = new List<int>();
                    // Fixed order: regular closing, its opening, budget closing, budget opening.
                    // Numbers are drawn in this order, so each opening gets the number after its
                    // closing, and missing entries are skipped.
                    var asientos = new[] { response.AsientoReal, response.AsientoApertura, response.AsientoPresupuesto, response.AsientoAperturaPresupuesto };

                    foreach (var asiento in asientos)
                    {
                        if (asiento == null) continue;

                        // The number is also written back into the response DTO so the caller sees
                        // the saved entry numbers.
                        var numero = await _pkSequenceService.GetNextAsync<AsientosModel>(db);
                        asiento.Numero = numero;

                        grabados.Add(numero);

                        // Asinum repeats Numero, the date is stored without time, and the concept
                        // is cut to the 250-character column limit.
                        db.Asientos.Add(new AsientosModel
                        {
                            Numero = numero,
                            Asinum = numero,
                            Fecha = asiento.Fecha.Date,
                            Hora = DateTime.Now.TimeOfDay,
                            Concep = Recortar(asiento.Concepto, LargoConcepto),
                            Tipo = asiento.Tipo,
                            Oculta = false,
                            Deposi = deposi,
                            Asidep = deposi,
                            Respon = asiento.Respon,
                            Unineg = asiento.UniNeg,
                            Fecing = DateTime.Now,
                            Presup = asiento.Presupuesto
                        });

                        // Each line gets side D when Debe is positive, else H, and the amount from
                        // that side; ADetalle leaves only one side nonzero per line.
                        foreach (var r in asiento.Renglones)
                        {
                            db.Detasientos.Add(new DetasientosModel
                            {
                                Numero = numero,
                                Reglon = r.Renglon,
                                Cuenta = r.Cuenta,
                                Tipo = r.Debe > 0m ? "D" : "H",
                                Monto = r.Debe > 0m ? r.Debe : r.Haber,
                                Observ = Recortar(asiento.Concepto, LargoObservRenglon),
                                Cencos = CentroCostoFijo
                            });
                        }
                    }

                    // Actualización del período al final de la transacción: si falla algo antes,
                    // el ejercicio queda con las fechas anteriores y se pueden corregir.
                    if (request.Modo == ModoCierreEjercicio.Completo && request.GrabarNuevasFechas)
                    {
                        // Loaded as a tracked entity so the date changes are saved by the same
                        // SaveChangesAsync; if it is missing, the throw rolls back the entries
                        // too.
                        var periodo = await db.Parametros.FirstOrDefaultAsync(p => p.Codigo == "FECASIENTO");
                        if (periodo == null)
                            throw new InvalidOperationException("No se pudo actualizar la fecha del nuevo período: falta el parámetro FECASIENTO.");

                        periodo.Fecha1 = request.NuevaFechaDesde!.Value.Date;
                        periodo.Fecha2 = request.NuevaFechaHasta!.Value.Date;
                    }

                    // One save for all entries, lines and the period change, so they are inserted
                    // together or not at all.
                    await db.SaveChangesAsync();

                    var accion = request.Modo == ModoCierreEjercicio.Resultado
                        ? "Generación de Asiento de Resultado."
                        : "Generación de Asiento de Cierre.";
                    var detalle = $"{accion} Período {request.EjercicioDesde:dd/MM/yyyy} al {request.EjercicioHasta:dd/MM/yyyy}";

                    // The log receives the first saved number as its reference, together with the
                    // period and the mode.
                    await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(
                        db, respon, CodigoUseCase, detalle, grabados.FirstOrDefault());

                    // Committed only after the log call, so a logging failure also rolls back the
                    // entries.
                    await transaction.CommitAsync();

                    if (request.Modo == ModoCierreEjercicio.Completo && request.GrabarNuevasFechas)
                    {
                        // Invalidated after commit so later parameter reads see the new period
                        // instead of the cached one.
                        await _sistemaConfigService.InvalidateParametrosCacheAsync(alias);
                    }

                    response.AsientosGrabados = grabados;
                    // For example, a closing with its opening saved as 15 and 16 gives "Se
                    // generaron 2 asientos: 15, 16.".
                    response.Mensaje = grabados.Count == 1
                        ? $"Asiento {grabados[0]} generado con éxito."
                        : $"Se generaron {grabados.Count} asientos: {string.Join(", ", grabados)}.";
                    return response;
                }
                catch
                {
                    // Rolls back and rethrows so ProcesarAsync logs the exception and returns a
                    // generic error.
                    await transaction.RollbackAsync();
                    throw;
                }
            });
        }

        // =====================================================================
        // CÁLCULO EN BASE
        // =====================================================================

        /// <summary>Saldo de una cuenta del grupo, por cuenta.</summary>
        private sealed class SaldoCuenta
        {
            /// <summary>
            /// Saldo is debits minus credits, so a positive value is a debit balance and a negative
            /// one a credit balance.
            /// </summary>
            public required string Cuenta { get; init; }
            public required string Descri { get; init; }
            public decimal Saldo { get; init; }
        }

        /// <summary>
        /// ¿El período tiene movimientos de contabilidad presupuestaria? Un solo renglón alcanza: sólo
        /// interesa el SI o el NO, para saber si hay para qué armar la versión de presupuesto.
        /// </summary>
        private static async Task<bool> HayMovimientosDePresupuestoAsync(SabioDbContext.SabioDbContext db, CierreEjercicioRequestDTO request)
        {
            // Any single budget line joined to a budget entry dated inside the period is enough to
            // return true.
            return await (
                from d in db.Detasientos
                join a in db.Asientos on d.Numero equals a.Numero
                where a.Presup == true
                      && a.Fecha >= request.EjercicioDesde.Date && a.Fecha <= request.EjercicioHasta.Date
                select d.Numero).AnyAsync();
        }

        private async Task<ResultadoArmado> ArmarAsientoAsync(
            SabioDbContext.SabioDbContext db, CierreEjercicioConfigDTO config, CierreEjercicioRequestDTO request,
            string concepto, short respon, short deposi, bool presupuesto)
        {
            // Resultado mode closes result accounts into the result account; any other mode closes
            // the asset, liability and equity groups.
            var esResultado = request.Modo == ModoCierreEjercicio.Resultado;

            // In Resultado mode the difference has to be posted to the result account, so a
            // missing or unconfigured account stops the build before any query.
            if (esResultado && !config.CuentaResultadoEjercicioExiste)
                return new ResultadoArmado
                {
                    Error = CreateParameterError(
                        $"No se encontró la cuenta de resultado del ejercicio: {(string.IsNullOrWhiteSpace(config.CuentaResultadoEjercicio) ? "sin configurar (CTARESEJER)" : config.CuentaResultadoEjercicio)}")
                };

            // En el asiento de resultado sólo entran cuentas de resultado; en el de cierre, los patrimoniales.
            var prefijos = esResultado
                ? PrefijosDeResultado(config.CuentasResultado)
                : new List<string> { config.CuentasActivo.ToString(), config.CuentasPasivo.ToString(), config.CuentasPatrimonioNeto.ToString() };

            // Only result prefixes can come out empty, when CTASRESULT has no terms; the
            // patrimonial list always has three entries.
            if (prefijos.Count == 0)
                return new ResultadoArmado { Error = CreateParameterError("No hay cuentas configuradas para este asiento.") };

            // The presupuesto flag decides whether only budget entries or only regular entries are
            // read.
            var saldos = await LeerSaldosAsync(db, prefijos, request, presupuesto);
            if (saldos.Count == 0)
            {
                var grupos = esResultado ? "cuentas de resultado" : "cuentas";
                return new ResultadoArmado
                {
                    Error = CreateNotFoundError(
                        $"No se encontraron {grupos} en el período {request.EjercicioDesde:dd/MM/yyyy} al {request.EjercicioHasta:dd/MM/yyyy}" +
                        (presupuesto ? " para la contabilidad presupuestaria." : "."))
                };
            }

            var debitos = new List<RenglonAsiento>();
            var creditos = new List<RenglonAsiento>();
            var totalDebito = 0m;
            var totalCredito = 0m;

            // Zero-balance accounts produce no line. Each line reverses the balance: Saldo -50
            // (credit balance) becomes a debit of 50, and Saldo +100 becomes a credit of 100.
            foreach (var s in saldos.Where(s => s.Saldo != 0m))
            {
                var saldoDeudor = s.Saldo < 0m;
                var renglon = new RenglonAsiento
                {
                    Cuenta = s.Cuenta,
                    Descri = s.Descri,
                    Tipo = saldoDeudor ? "D" : "H",
                    Monto = Math.Abs(s.Saldo)
                };

                if (saldoDeudor)
                {
                    debitos.Add(renglon);
                    totalDebito += renglon.Monto;
                }
                else
                {
                    creditos.Add(renglon);
                    totalCredito += renglon.Monto;
                }
            }

            // Reached when accounts exist but all their balances are zero.
            if (totalDebito == 0m && totalCredito == 0m)
                return new ResultadoArmado { Error = CreateParameterError("No hay saldos para grabar en este período.") };

            // Rounded to 4 decimals so residues below that precision do not count as a difference.
            var diferencia = Math.Round(totalDebito - totalCredito, 4);

            if (esResultado)
            {
                // Hay que ganar o perder: la diferencia va a la cuenta de resultado del ejercicio
                // en el mismo asiento.
                if (diferencia != 0m)
                {
                    // Example: income with Saldo -1000 gives a debit of 1000, and expenses with
                    // Saldo +700 give a credit of 700. The difference is 300 > 0, so the result
                    // account is credited 300 and both sides total 1000.
                    var tieneResultado = diferencia > 0m;
                    var renglonResultado = new RenglonAsiento
                    {
                        Cuenta = config.CuentaResultadoEjercicio,
                        Descri = config.NombreCuentaResultadoEjercicio ?? string.Empty,
                        Tipo = tieneResultado ? "H" : "D",
                        Monto = Math.Abs(diferencia)
                    };

                    if (tieneResultado)
                    {
                        creditos.Add(renglonResultado);
                        totalCredito += renglonResultado.Monto;
                    }
                    else
                    {
                        debitos.Add(renglonResultado);
                        totalDebito += renglonResultado.Monto;
                    }
                }
            }
            else if (diferencia != 0m)
            {
                // Un asiento de cierre desbalanceado no se graba: se frena y se avisa.
                return new ResultadoArmado
                {
                    Error = CreateParameterError(
                        $"Hay diferencia en el asiento de cierre ({diferencia:N2}). " +
                        "Verificá si hiciste el asiento de resultado, o si hay cuentas puente fuera del activo, pasivo, patrimonio neto y resultado.")
                };
            }

            var conceptoFinal = concepto + (presupuesto ? SufijoPresupuesto : string.Empty);

            var asiento = ADetalle(
                conceptoFinal, request.FechaAsiento.Date, TipoAsientoCierre, request.UniNeg, respon, presupuesto,
                debitos.Concat(creditos).ToList());

            AsientoDetalleDTO? apertura = null;
            // The opening entry is built only for a closing, not a result entry, and only when
            // requested; it is dated the day after the entry date.
            if (!esResultado && request.GrabarApertura)
            {
                // El asiento de apertura es el espejo del de cierre: los débitos quedan como créditos
                // y viceversa, con fecha del día siguiente al cierre.
                apertura = Reversar(asiento, request.FechaAsiento.Date.AddDays(1));
            }

            // On success Error stays null; callers check Error first.
            return new ResultadoArmado { Asiento = asiento, Apertura = apertura };
        }

        /// <summary>
        /// Lee saldos de las cuentas del grupo a partir de DETASIENTOS y ASIENTOS. El período y la
        /// contabilidad presupuestaria se filtran en la consulta; los prefijos del grupo se comparan
        /// en memoria, en forma ordinal.
        /// </summary>
        private static async Task<List<SaldoCuenta>> LeerSaldosAsync(
            SabioDbContext.SabioDbContext db, List<string> prefijos, CierreEjercicioRequestDTO request, bool presupuesto)
        {
            // Only the date part of the bounds is used, so both ends are inclusive by day.
            var desde = request.EjercicioDesde.Date;
            var hasta = request.EjercicioHasta.Date;

            // Left join to Plancuentas so lines whose account is missing from the chart still
            // count, with an empty description; lines without an entry header drop out through the
            // inner join.
            var filas = await (
                from d in db.Detasientos
                join c in db.Plancuentas on d.Cuenta equals c.Cuenta into pc
                from pl in pc.DefaultIfEmpty()
                join a in db.Asientos on d.Numero equals a.Numero
                where a.Fecha >= desde && a.Fecha <= hasta
                      && (presupuesto ? a.Presup == true : a.Presup != true)
                select new
                {
                    Cuenta = d.Cuenta,
                    Descri = pl != null ? pl.Descri : string.Empty,
                    d.Tipo,
                    Monto = d.Monto ?? 0m
                }).ToListAsync();

            // The prefix test runs in memory on every period line, ordinal and case-sensitive.
            // Prefix "1" matches "1.01" and also "10"; the result is sorted by account.
            var saldos = filas
                .Where(x => prefijos.Any(pref => (x.Cuenta ?? string.Empty).StartsWith(pref, StringComparison.Ordinal)))
                .GroupBy(x => x.Cuenta)
                .Select(g => new SaldoCuenta
                {
                    Cuenta = g.Key.Trim(),
                    Descri = g.First().Descri?.Trim() ?? string.Empty,
                    Saldo = g.Sum(x => LadoDe(x.Tipo) == "D" ? x.Monto : LadoDe(x.Tipo) == "H" ? -x.Monto : 0m)
                })
                .OrderBy(s => s.Cuenta)
                .ToList();

            return saldos;
        }

        /// <summary>
        /// Trims and upper-cases the side code, with null treated as empty.
        /// </summary>
        private static string LadoDe(string? tipo) => (tipo ?? string.Empty).Trim().ToUpperInvariant();

        private static AsientoDetalleDTO Reversar(AsientoDetalleDTO cierre, DateTime fecha)
        {
            var renglones = cierre.Renglones
                .OrderBy(r => r.Debe > 0m ? "D" : "H", StringComparer.Ordinal)
                .ThenByDescending(r => r.Renglon)
                .Select(r => new RenglonAsiento
                {
                    Cuenta = r.Cuenta,
                    Descri = r.Descri,
                    Tipo = r.Debe > 0m ? "H" : "D",
                    Monto = r.Debe > 0m ? r.Debe : r.Haber
                })
                .ToList();

            // The concept gets an "Apertura de: " prefix, which can push it past 250 characters;
            // GrabarAsync truncates it when saving. The business unit, user and budget flag are
            // kept.
            return ADetalle($"Apertura de: {cierre.Concepto}", fecha, TipoAsientoApertura, cierre.UniNeg, cierre.Respon, cierre.Presupuesto, renglones);
        }

        private static AsientoDetalleDTO ADetalle(
            string concepto, DateTime fecha, short tipo, short uniNeg, short respon, bool presupuesto,
            List<RenglonAsiento> renglones)
        {
            // Numero 0 is a placeholder until GrabarAsync draws the real number; TipoNombre is
            // derived only from whether the type is the opening type.
            var dto = new AsientoDetalleDTO
            {
                Numero = 0, // el número se toma al grabar
                Fecha = fecha,
                Concepto = concepto,
                Tipo = tipo,
                TipoNombre = tipo == TipoAsientoApertura ? "Inicio de Ejercicio" : "Cierre de Ejercicio",
                Oculta = false,
                Presupuesto = presupuesto,
                UniNeg = uniNeg,
                Respon = respon
            };

            // Line numbers start at 1 in list order; Reversar relies on them to order its mirrored
            // lines.
            short n = 0;
            foreach (var r in renglones)
            {
                n++;
                var esDebe = r.Tipo == "D";
                dto.Renglones.Add(new AsientoRenglonEdicionDTO
                {
                    Renglon = n,
                    Cuenta = r.Cuenta,
                    CuentaFormateada = r.Cuenta,
                    Descri = r.Descri,
                    Debe = esDebe ? r.Monto : 0m,
                    Haber = esDebe ? 0m : r.Monto,
                    Observ = Recortar(concepto, LargoObservRenglon),
                    Cencos = CentroCostoFijo
                });
            }

            // Totals are summed from the built lines, so a balanced entry shows equal TotalDebe
            // and TotalHaber.
            dto.TotalDebe = dto.Renglones.Sum(r => r.Debe);
            dto.TotalHaber = dto.Renglones.Sum(r => r.Haber);

            return dto;
        }

        /// <summary>
        /// Returns either a user number with a null error or 0 with an unauthorized error; a
        /// missing, non-numeric or non-positive UserId claim is refused before querying.
        /// </summary>
        private async Task<(short respon, ErrorModelDTO? error)> ObtenerResponAsync(SabioDbContext.SabioDbContext db)
        {
            var userIdClaim = _httpContextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "UserId")?.Value;

            if (!int.TryParse(userIdClaim, out var userId) || userId <= 0)
                return (0, CreateUnauthorizedError("Sólo usuarios internos pueden cerrar el ejercicio."));

            var respon = (short)userId;
            var existe = await db.Usuarios.AsNoTracking().AnyAsync(u => u.Numero == respon);
            if (!existe)
                return (0, CreateUnauthorizedError("No se pudo determinar el usuario responsable del asiento."));

            return (respon, null);
        }

        /// <summary>
        /// Null becomes empty, and longer text keeps its first characters: "abc" with length 2
        /// gives "ab".
        /// </summary>
        private static string Recortar(string texto, int largo)
            => (texto ?? string.Empty).Length <= largo ? texto ?? string.Empty : texto![..largo];

        /// <summary>
        /// Intermediate line with its side and a positive amount; ADetalle later splits it into
        /// Debe and Haber.
        /// </summary>
        private sealed class RenglonAsiento
        {
            public required string Cuenta { get; init; }
            public required string Descri { get; init; }
            public required string Tipo { get; init; }
            public required decimal Monto { get; init; }
        }

        /// <summary>
        /// Holds either an Error, or an entry with an optional opening entry.
        /// </summary>
        private sealed class ResultadoArmado
        {
            public AsientoDetalleDTO? Asiento { get; init; }
            public AsientoDetalleDTO? Apertura { get; init; }
            public ErrorModelDTO? Error { get; init; }
        }

        /// <summary>
        /// Clears PuedeGrabar along with marking failure, so a failed preview is never shown as
        /// saveable.
        /// </summary>
        private static CierreEjercicioResponseDTO Fallo(CierreEjercicioResponseDTO response, ErrorModelDTO? error)
        {
            response.Success = false;
            response.Error = error;
            response.PuedeGrabar = false;
            return response;
        }

        /// <summary>
        /// Prefijos del grupo a partir de lo configurado en CTASRESULT: el primer carácter de cada
        /// término, sin repetir.
        /// </summary>
        private static List<string> PrefijosDeResultado(string configurado)
        {
            // Empty terms are removed before Substring, so each term has at least one character.
            // "4, 5,41" gives ["4", "5"], and an empty setting gives an empty list, which
            // ArmarAsientoAsync rejects.
            var prefijos = (configurado ?? string.Empty)
                .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(t => t.Substring(0, 1))
                .Distinct()
                .ToList();

            return prefijos;
        }
    }
}
