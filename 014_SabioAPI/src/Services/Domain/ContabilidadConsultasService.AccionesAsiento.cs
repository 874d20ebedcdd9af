/*
 * Performs accounting-entry actions on a tenant database chosen from the caller's "Alias" claim:
 * it creates a reversal of an existing entry and toggles an entry's budget flag. It also holds
 * shared helpers that validate entries before saving and filter entry queries. Each action first
 * resolves the alias, checks a permission through the system configuration service, and opens a
 * context from the factory for that alias. Before writing, it resolves the responsible internal
 * user from the claims. Writes end with a use-case log entry keyed by the permission code, and any
 * exception is logged and turned into a generic error on the response.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using QuataTia.DTOs.Contabilidad;
using QuataTia.DTOs.DTOModels;
using SabioAPI.Interfaces;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

public partial class ContabilidadConsultasService : ServiceErrorBase, IContabilidadConsultasService
{
    /// <summary>
    /// Builds a new entry that copies entry numero with every line's side swapped, so posting both
    /// nets each account to zero. The original entry is read without tracking and is left
    /// unchanged.
    /// </summary>
    public async Task<AsientoAccionResponseDTO> ReversarAsientoAsync(int numero)
    {
        AsientoAccionResponseDTO response = new AsientoAccionResponseDTO();
        // A null or empty alias means no tenant can be resolved, so the method returns before any
        // database work.
        string alias = ObtenerAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return Fallo(response, CreateUnauthorizedError("No se pudo identificar la empresa."));
        }

        try
        {
            if (!await _sistemaConfigService.TienePermisoAsync(alias, PermisoAlta))
            {
                return Fallo(response, CreateUnauthorizedError("No tiene permiso para dar de alta asientos (ALTAASIENT)."));
            }

            using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);
            AsientosModel? original = await db.Asientos.AsNoTracking().FirstOrDefaultAsync(a => a.Numero == numero);
            if (original == null)
            {
                return Fallo(response, CreateNotFoundError($"No se encontró el asiento {numero} para reversar."));
            }

            // Lines are copied in this order: "D" lines sort before "H" lines, and within a side
            // the highest original line number comes first. The reversal renumbers them from 1 in
            // that order.
            List<DetasientosModel> renglonesOriginales = await db.Detasientos.AsNoTracking()
                .Where(d => d.Numero == numero)
                .OrderBy(d => d.Tipo)
                .ThenByDescending(d => d.Reglon)
                .ToListAsync();
            // An entry header with no lines is rejected instead of producing an empty reversal.
            if (renglonesOriginales.Count == 0)
            {
                return Fallo(response, CreateParameterError($"El asiento {numero} no tiene renglones para reversar."));
            }

            (short respon, ErrorModelDTO? permisoError) = await ObtenerResponAsync(db);
            if (permisoError != null)
            {
                return Fallo(response, permisoError);
            }

            // FirstOrDefaultAsync yields 0 when no user row matches, and a user whose Deposi is 0
            // is treated the same way: both fall back to the original entry's Asidep.
            short deposiUsuario = await db.Usuarios.AsNoTracking()
                .Where(u => u.Numero == respon)
                .Select(u => u.Deposi)
                .FirstOrDefaultAsync();
            if (deposiUsuario == 0)
            {
                deposiUsuario = original.Asidep;
            }

            // Computed once, outside the retry lambda, so each attempt writes the same concept; it
            // is also reused for every line's Observ and for the log summary.
            string conceptoReverso = Recortar("Reverso: " + original.Concep?.Trim(), LargoConcepto);
            // With a retrying execution strategy the whole lambda, including the transaction, can
            // run more than once, so everything it adds must be created inside it.
            IExecutionStrategy strategy = db.Database.CreateExecutionStrategy();
            AsientoAccionResponseDTO resultado = await strategy.ExecuteAsync<AsientoAccionResponseDTO>(async () =>
            {
                await using IDbContextTransaction transaction = await db.Database.BeginTransactionAsync();
                try
                {
                    // The new number is taken inside the transaction. It is used for both Numero
                    // and Asinum of the header and as Numero of every copied line.
                    int nuevoNumero = await _pkSequenceService.GetNextAsync<AsientosModel>(db);
                    db.Asientos.Add(new AsientosModel
                    {
                        Numero = nuevoNumero,
                        Asinum = nuevoNumero,
                        Fecha = DateTime.Today,
                        Hora = DateTime.Now.TimeOfDay,
                        Concep = conceptoReverso,
                        Tipo = original.Tipo,
                        Oculta = original.Oculta,
                        Deposi = original.Deposi,
                        Asidep = deposiUsuario,
                        Respon = respon,
                        Unineg = original.Unineg,
                        Fecing = DateTime.Now,
                        Presup = original.Presup
                    });

                    short reglon = 0;
                    foreach (DetasientosModel renglon in renglonesOriginales)
                    {
                        reglon++;
                        // Any Tipo other than "D" becomes "D", so only "D" lines turn into "H".
                        db.Detasientos.Add(new DetasientosModel
                        {
                            Numero = nuevoNumero,
                            Reglon = reglon,
                            Cuenta = renglon.Cuenta,
                            Tipo = renglon.Tipo == "D" ? "H" : "D",
                            Monto = renglon.Monto,
                            Observ = Recortar(conceptoReverso, LargoObservRenglon),
                            Cencos = renglon.Cencos,
                            Tasa = renglon.Tasa
                        });
                    }

                    // The log call receives the same context and runs before CommitAsync, so it
                    // happens while the transaction is still open.
                    await db.SaveChangesAsync();
                    await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(db, respon, PermisoAlta,
                        conceptoReverso, nuevoNumero);
                    await transaction.CommitAsync();

                    response.Numero = nuevoNumero;
                    response.Mensaje = $"Reverso generado: asiento {nuevoNumero}.";
                    return response;
                }
                catch (Exception)
                {
                    // Clearing the tracker after rollback drops the added header and lines, so a
                    // retry by the strategy starts from an empty context instead of inserting
                    // stale entities again.
                    await transaction.RollbackAsync();
                    db.ChangeTracker.Clear();
                    throw;
                }
            });
            return resultado;
        }
        catch (Exception ex)
        {
            // Exceptions rethrown from the transaction lambda, and failures before it, all end
            // here and become a generic error.
            Comunes.MyLogger.logger.Error(ex, "ContabilidadConsultasService.ReversarAsientoAsync");
            return Fallo(response, CreateGenericError("No se pudo reversar el asiento.", ex));
        }
    }

    //——————————————————————————————————————————————————————————————————————————
    // Presup: alterna la marca Presupuesto del asiento. El resto de los datos
    // se conservan. Habilitado solo con CONTAPRESU activo.
    //——————————————————————————————————————————————————————————————————————————

    public async Task<AsientoAccionResponseDTO> CambiarPresupuestoAsync(int numero)
    {
        // Numero is set up front so that even failure responses carry the requested entry number.
        AsientoAccionResponseDTO response = new AsientoAccionResponseDTO { Numero = numero };
        string alias = ObtenerAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return Fallo(response, CreateUnauthorizedError("No se pudo identificar la empresa."));
        }

        try
        {
            if (!await _sistemaConfigService.TienePermisoAsync(alias, PermisoModificar))
            {
                return Fallo(response, CreateUnauthorizedError("No tiene permiso para modificar asientos (MODIASIENT)."));
            }
            // The toggle is refused unless the CONTAPRESU parameter's Boole1 is true; this check
            // comes on top of the modify permission.
            if (!await EsContaPresuActivoAsync(alias))
            {
                return Fallo(response, CreateParameterError("La contabilidad presupuestaria (CONTAPRESU) no está activa."));
            }

            using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);
            // Loaded with tracking so that changing Presup and calling SaveChangesAsync updates
            // the row.
            AsientosModel? cabecera = await db.Asientos.FirstOrDefaultAsync(a => a.Numero == numero);
            if (cabecera == null)
            {
                return Fallo(response, CreateNotFoundError($"No se encontró el asiento {numero}."));
            }

            (short respon, ErrorModelDTO? permisoError) = await ObtenerResponAsync(db);
            if (permisoError != null)
            {
                return Fallo(response, permisoError);
            }

            // A null Presup counts as false and so becomes true; true becomes false. Only this
            // column changes.
            bool nuevoValor = !cabecera.Presup.GetValueOrDefault();
            cabecera.Presup = nuevoValor;
            // The change is saved on its own, outside any explicit transaction, before the log
            // entry is appended.
            await db.SaveChangesAsync();

            string resumenLog = $"Asiento {numero} cambiado a {(nuevoValor ? "presupuesto" : "real")}";
            await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(db, respon, PermisoModificar, resumenLog, numero);
            response.Mensaje = nuevoValor
                ? $"El asiento {numero} ahora es de presupuesto."
                : $"El asiento {numero} ahora es real.";
            return response;
        }
        catch (Exception ex)
        {
            Comunes.MyLogger.logger.Error(ex, "ContabilidadConsultasService.CambiarPresupuestoAsync");
            return Fallo(response, CreateGenericError("No se pudo cambiar la registración del asiento.", ex));
        }
    }

    //——————————————————————————————————————————————————————————————————————————
    // Validaciones y filtros compartidos.
    //——————————————————————————————————————————————————————————————————————————

    // Normaliza los renglones (importes absolutos con su lado) y aplica las reglas
    // de ASTVERIFIC: al menos un renglón con cuenta, imputable, existente en el plan,
    // y debe y haber iguales con importes mayores a cero.
    private async Task<(ErrorModelDTO? Error, List<RenglonNormalizado> Renglones)> ValidarAsientoComunAsync(
        SabioDbContext.SabioDbContext db, AsientoGrabarRequestDTO request)
    {
        // The list is returned along with every error too, holding the lines normalised so far;
        // callers must check Error before using it.
        List<RenglonNormalizado> renglones = new List<RenglonNormalizado>();
        if (string.IsNullOrWhiteSpace(request.Concepto))
        {
            return (CreateParameterError("El concepto del asiento es obligatorio."), renglones);
        }
        if (request.Renglones == null || request.Renglones.Count == 0)
        {
            return (CreateParameterError("El asiento no tiene renglones para grabar."), renglones);
        }

        foreach (AsientoRenglonRequestDTO renglon in request.Renglones)
        {
            string cuenta = renglon.Cuenta?.Trim() ?? "";
            if (string.IsNullOrEmpty(cuenta))
            {
                return (CreateParameterError("Hay renglones sin cuenta asignada."), renglones);
            }
            // Each line may carry an amount on one side only, and the first offending line stops
            // validation.
            if (renglon.Debe != 0 && renglon.Haber != 0)
            {
                return (CreateParameterError($"El renglón de la cuenta {FormatearCuenta(cuenta)} tiene importes al debe y al haber a la vez."), renglones);
            }

            decimal monto;
            string tipo;
            // Signs pick the side: Debe -50 gives H 50, and Haber -30 gives D 30. A line with both
            // values zero falls to the else branch and becomes D with amount 0.
            if (renglon.Debe != 0)
            {
                monto = Math.Abs(renglon.Debe);
                tipo = renglon.Debe > 0 ? "D" : "H";
            }
            else
            {
                monto = Math.Abs(renglon.Haber);
                tipo = renglon.Haber > 0 ? "H" : "D";
            }

            // Blank observations become null, and a Cencos of 0 or less defaults to 1.
            renglones.Add(new RenglonNormalizado
            {
                Reglon = renglon.Reglon,
                Cuenta = cuenta,
                Tipo = tipo,
                Monto = monto,
                Tasa = renglon.Tasa,
                Observ = string.IsNullOrWhiteSpace(renglon.Observ) ? null : Recortar(renglon.Observ.Trim(), LargoObservRenglon),
                Cencos = renglon.Cencos <= 0 ? (short)1 : renglon.Cencos
            });
        }

        // Distinct accounts are looked up in one query. The match below compares trimmed stored
        // codes with the trimmed input, and the first missing or title account returns an error.
        List<string> cuentasUsadas = renglones.Select(r => r.Cuenta).Distinct().ToList();
        List<string> existentes = await db.Plancuentas.AsNoTracking()
            .Where(p => cuentasUsadas.Contains(p.Cuenta))
            .Select(p => p.Cuenta)
            .ToListAsync();
        foreach (string cuenta in cuentasUsadas)
        {
            if (!existentes.Any(p => p.Trim() == cuenta))
            {
                return (CreateParameterError($"La cuenta {FormatearCuenta(cuenta)} no existe en el plan de cuentas."), renglones);
            }
            // Codes ending in "0000" are rejected as title accounts, which cannot take postings.
            if (cuenta.EndsWith("0000"))
            {
                return (CreateParameterError("No se pueden grabar asientos con cuentas títulos, deben ser imputables."), renglones);
            }
        }

        // Totals are rounded to two decimals before comparison, so D 100.004 against H 100.00
        // counts as balanced at 100.00.
        decimal totalDebe = Math.Round(renglones.Where(r => r.Tipo == "D").Sum(r => r.Monto), 2);
        decimal totalHaber = Math.Round(renglones.Where(r => r.Tipo == "H").Sum(r => r.Monto), 2);
        if (totalDebe != totalHaber)
        {
            return (CreateParameterError($"Asiento desbalanceado: debe {totalDebe:N2} contra haber {totalHaber:N2}."), renglones);
        }
        // Amounts are absolute, so totals are never negative; this check catches entries whose
        // lines are all zero.
        if (totalDebe <= 0)
        {
            return (CreateParameterError("El asiento no tiene importes mayores a cero."), renglones);
        }

        return (null, renglones);
    }

    // Filtros de settings aplicados al consultar asientos: presupuestarios según
    // el parámetro CONTAPRESU y, para quien no sea CONTVER, ocultos según OculSuc.
    private static IQueryable<V_AsientosModel> AplicarFiltrosComunes(
        SabioDbContext.SabioDbContext db, IQueryable<V_AsientosModel> query,
        bool esRoot, bool? presupuesto, List<short> excluirSucursales)
    {
        // Null leaves budget and real entries mixed; true keeps rows with Presup 1, and false
        // keeps rows with 0 or null.
        if (presupuesto.HasValue)
        {
            short marca = (short)(presupuesto.Value ? 1 : 0);
            query = query.Where(v => (v.Presup ?? (short)0) == marca);
        }
        // Callers that are not root never see hidden entries; an Oculta of null or 0 counts as
        // visible.
        if (!esRoot)
        {
            query = query.Where(v => v.Oculta == null || v.Oculta == 0);
        }
        // A null or empty list excludes no branch.
        if (excluirSucursales != null && excluirSucursales.Count > 0)
        {
            query = query.Where(v => !excluirSucursales.Contains(v.Numsuc));
        }
        // An entry with a cancelled movement is left out; a manual entry (no movement) is listed,
        // as in the entry list.
        return query.Where(v => !db.Movcontables.Any(m => m.Asient == v.Numero && m.Fecanu != null));
    }

    // Los asientos ocultos quedan fuera salvo que se pidan verlos (y se pueda).
    private static IQueryable<V_AsientosModel> FiltrarAsientosOcultos(IQueryable<V_AsientosModel> query, bool verOcultos)
    {
        // Applies the same visibility rule as the non-root branch of AplicarFiltrosComunes, but
        // driven by the caller's flag.
        return verOcultos ? query : query.Where(v => v.Oculta == null || v.Oculta == 0);
    }

    private async Task<bool> ResolverFiltroPresupuestoAsync(string alias, bool presupuestoPedido)
    {
        // Returns true only when budget mode is requested and CONTAPRESU is active; otherwise it
        // returns false, which selects real entries.
        if (!presupuestoPedido)
        {
            return false;
        }
        // El manual dice: "Solo se pueden grabar asientos presupuestarios si el
        // post en settings está activo". Mientras CONTAPRESU esté inactivo, el
        // modo presupuestario cae al filtro de asientos reales (OFF), coherente
        // con que CrearAsiento(s) ya no aceptan presupuestario en ese caso.
        bool activo = await EsContaPresuActivoAsync(alias);
        return activo;
    }

    private async Task<bool> EsContaPresuActivoAsync(string alias)
    {
        // A missing CONTAPRESU entry and a null Boole1 both read as inactive.
        Dictionary<string, ParametrosModel> parametros = await _sistemaConfigService.GetParametrosAsync(alias);
        return parametros.TryGetValue(PermisoContaPresu, out ParametrosModel? bandera) && bandera.Boole1.GetValueOrDefault();
    }

    private async Task<(short, ErrorModelDTO?)> ObtenerResponAsync(SabioDbContext.SabioDbContext db)
    {
        IEnumerable<Claim>? claims = _httpContextAccessor.HttpContext?.User?.Claims;
        // Both claims must parse as integers and TipoUsuario must be 0. A missing HTTP context or
        // claim fails the parse and yields the unauthorized error.
        bool esUsuarioInterno = int.TryParse(claims?.FirstOrDefault(c => c.Type == "TipoUsuario")?.Value, out int tipoUsuario);
        bool esUsuario = int.TryParse(claims?.FirstOrDefault(c => c.Type == "UserId")?.Value, out int userId);
        if (!esUsuarioInterno || !esUsuario || tipoUsuario != 0)
        {
            return (0, CreateUnauthorizedError("Solo usuarios internos pueden operar asientos contables."));
        }

        // The claim id is then checked against Usuarios in this tenant's database. On any failure
        // the returned number is 0, paired with the error.
        short respon = (short)userId;
        bool existe = await db.Usuarios.AsNoTracking().AnyAsync(u => u.Numero == respon);
        if (!existe)
        {
            return (0, CreateUnauthorizedError("No se pudo determinar el usuario responsable del asiento."));
        }
        return (respon, null);
    }

    private string? ObtenerAlias()
    {
        HttpContext? context = _httpContextAccessor.HttpContext;
        // The value is lowercased before use. It is null when there is no context or no Alias
        // claim, which callers treat as unauthorized.
        return context?.User?.Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();
    }
}
