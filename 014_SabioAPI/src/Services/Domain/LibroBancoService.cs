/*
 * Backs the bank-book screen of one company database, picked per request by the "Alias" claim,
 * over MOVBANCOS and the journal tables. It loads the screen's combos and permissions, lists
 * movements with running balances, posts a new movement as a full journal entry, deletes a manual
 * one, and shows an entry's lines. Each public method opens its own short-lived context from the
 * factory and reports failures through the base-class Fallar helpers instead of throwing. The two
 * write paths run their inserts and deletes in one transaction inside the context's execution
 * strategy. ArmarRenglones is the shared step that turns the chosen accounts, amount and rate into
 * balanced Debe/Haber lines.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SabioAPI.Interfaces;
using QuataTia.DTOs.DTOModels;
using QuataTia.DTOs.Tesoreria;
using SabioDbContext;
using System.Security.Claims;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Libro de Bancos.
///
/// <para>Consulta: recorre <c>MOVBANCOS</c> de la cuenta elegida, filtrado y ordenado por el campo de fecha que
/// elija la pantalla (vencimiento, conciliación o carga), con el saldo anterior a la fecha Desde y el saldo
/// acumulado de cada fila. Los movimientos ocultos sólo los ve el supervisor; los presupuestarios requieren el
/// permiso y el parámetro <c>CONTAPRESU</c>.</para>
///
/// <para>Alta: en transacción <c>ASIENTOS</c> + <c>DETASIENTOS</c> (cuenta bancaria, contrapartida y diferencia de
/// cambio si corresponde) + <c>ASIXCAJA</c> + <c>MOVBANCOS</c> (el movimiento y, si el tipo lo pide, el
/// contramovimiento) + log del caso de uso.</para>
///
/// <para>Eliminación: borra <c>MOVBANCOS</c>, <c>DETASIENTOS</c> y <c>ASIENTOS</c>. Se exige que el asiento no
/// tenga un comprobante asociado, ni otros movimientos bancarios salvo el contramovimiento, ni conciliación.</para>
/// </summary>
public class LibroBancoService : TesoreriaBancosServiceBase, ILibroBancoService
{
    /// <summary>
    /// Injected collaborators; none of them is reassigned after construction, and the DbContext is
    /// never held here but created per call from the factory with the current alias.
    /// </summary>
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly ISistemaConfigService _sistemaConfigService;
    private readonly IPkSequenceService _pkSequenceService;
    private readonly IUseCaseEventLogService _useCaseEventLogService;

    /// <summary>
    /// Permission codes, also passed as use-case codes to the event log so alta and baja entries
    /// match the permission that allowed them.
    /// </summary>
    private const string PermisoAlta = "ALTAMOVBAN";
    private const string PermisoEliminar = "ELIMMOVBAN";

    public LibroBancoService(
        IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory sabioDbContextFactory,
        ISistemaConfigService sistemaConfigService,
        IPkSequenceService pkSequenceService,
        IUseCaseEventLogService useCaseEventLogService)
    {
        _httpContextAccessor = httpContextAccessor;
        _sabioDbContextFactory = sabioDbContextFactory;
        _sistemaConfigService = sistemaConfigService;
        _pkSequenceService = pkSequenceService;
        _useCaseEventLogService = useCaseEventLogService;
    }


    #region Alias y contexto del usuario

    /// <summary>
    /// Reads the company alias from the "Alias" claim of the current user; with no HTTP context,
    /// user or claim it yields an empty string, which every public method rejects as unauthorized
    /// before touching the database.
    /// </summary>
    private string GetAlias()
    {
        return _httpContextAccessor.HttpContext?.User?.Claims
            .FirstOrDefault(c => c.Type == "Alias")?.Value ?? string.Empty;
    }

    /// <summary>
    /// Turns the "UserId" claim into the internal user number through NNInt32 and a short cast; the
    /// write methods refuse to continue when the result is zero or negative, so a missing claim
    /// cannot post or delete an entry.
    /// </summary>
    private short GetUsuarioInterno()
    {
        string? valor = _httpContextAccessor.HttpContext?.User?.Claims
            .FirstOrDefault(c => c.Type == "UserId")?.Value;

        return (short)FuncionesComunes.NNInt32(valor);
    }

    #endregion

    #region Combos / permisos / parametros

    /// <inheritdoc />
    public async Task<LibroBancoLookupsDTO> ObtenerLookupsAsync()
    {
        // The response is created before validation so every failure path can return the same
        // instance filled by the Fallar helpers.
        LibroBancoLookupsDTO response = new();

        string alias = GetAlias();

        if (string.IsNullOrEmpty(alias))
        {
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        }

        try
        {
            using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

            // Only enabled bank accounts go to the combo, ordered by contable account; when Ctaban
            // is null the description falls back to the bare account number instead of "cuenta -
            // nombre".
            List<LibroBancoCuentaBancariaDTO> cuentas = await db.Cuebancos.AsNoTracking()
                .Where(c => c.Deshab == false)
                .Select(c => new LibroBancoCuentaBancariaDTO
                {
                    Numero = c.Numero,
                    CuentaContable = c.Cuenta,
                    Banco = c.Banco.ToString(),
                    Descripcion = c.Ctaban == null
                        ? c.Cuenta.ToString()
                        : $"{c.Cuenta} - {c.Ctaban.Trim()}",
                    EsLocal = c.Exterior == false,
                    EsExterior = c.Exterior == true,
                })
                .OrderBy(c => c.CuentaContable)
                .ToListAsync();

            // Left join of movement types with the chart of accounts, so a type whose account is
            // missing from the plan still appears, with a null CuentaNombre.
            var tiposTmp = await db.Codbancos.AsNoTracking()
                .GroupJoin(db.Plancuentas.AsNoTracking(),
                    t => t.Cuenta,
                    p => p.Cuenta,
                    (t, p) => new { t, p })
                .SelectMany(x => x.p.DefaultIfEmpty(), (x, p) => new
                {
                    x.t.Numero,
                    x.t.Nombre,
                    x.t.Signo,
                    x.t.Sistem,
                    x.t.Contra,
                    x.t.Afeiva,
                    x.t.Cuenta,
                    CuentaNombre = p != null ? p.Descri : null,
                })
                .OrderBy(t => t.Numero)
                .ToListAsync();

            // The mapping runs in memory after ToListAsync, so EsCuentaNoImputable runs as
            // ordinary C#; a type can be chosen by hand only if it is neither system nor contra
            // and its account does not end in "0000".
            List<LibroBancoTipoMovimientoDTO> tipos = tiposTmp
                .Select(t => new LibroBancoTipoMovimientoDTO
                {
                    Numero = t.Numero,
                    Nombre = t.Nombre,
                    Signo = t.Signo,
                    Sistema = t.Sistem ?? false,
                    Contra = t.Contra ?? false,
                    AfectaIva = t.Afeiva ?? false,
                    Cuenta = t.Cuenta,
                    CuentaNombre = t.CuentaNombre,
                    AsignableManualmente = !(t.Sistem ?? false) && !(t.Contra ?? false) && !EsCuentaNoImputable(t.Cuenta),
                    CuentaNoImputable = EsCuentaNoImputable(t.Cuenta),
                })
                .ToList();

            List<LibroBancoCentroCostoDTO> centrosCosto = await db.Centros_Costo.AsNoTracking()
                .Select(c => new LibroBancoCentroCostoDTO
                {
                    Numero = c.Numero,
                    Nombre = c.Nombre == null ? string.Empty : c.Nombre.Trim(),
                    Deshabilitado = c.Deshab == true,
                })
                .OrderBy(c => c.Numero)
                .ToListAsync();

            // Parameters come back as a dictionary keyed by code; every PORIVA-prefixed entry with
            // a numeric value becomes a VAT rate.
            Dictionary<string, ParametrosModel> parametros = await _sistemaConfigService.GetParametrosAsync(alias);

            response.CuentasBancarias = [.. cuentas];
            response.TiposMovimiento = [.. tipos];
            response.CentrosCosto = [.. centrosCosto];

            // DefaultIfEmpty(0) guarantees at least one rate: with no usable PORIVA parameter the
            // list is just [0]; Distinct then drops repeated rates before sorting.
            response.AlicuotasIva = [.. parametros
                .Where(p => p.Key.StartsWith("PORIVA") && p.Value.Numer1 != null)
                .Select(p => p.Value.Numer1!.Value)
                .DefaultIfEmpty(0)
                .Distinct()
                .OrderBy(x => x)];

            // GetParametroBool reads Boole1, so a parameter that is absent or has a null flag
            // counts as false.
            response.TipoCotizacionPredeterminado = GetParametroBool(parametros, "AUTTIPJSTYP");
            response.TasaCotizacionPredeterminado = GetParametroBool(parametros, "AUTTIPCAMJS");
            response.ConciliaFecha = GetParametroBool(parametros, "CONCIFECHA");

            return response;
        }
        catch (Exception ex)
        {
            // Any database or configuration failure is logged with its stack and turned into a
            // generic error so the screen gets a response object, not an exception.
            MyLogger.logger.Error(ex, "Error en LibroBancoService.ObtenerLookupsAsync");

            return FallarGenerico(response, "No se pudieron obtener las cuentas bancarias y los tipos de movimiento.");
        }
    }

    /// <inheritdoc />
    public async Task<LibroBancoPermisosDTO> ObtenerPermisosAsync()
    {
        LibroBancoPermisosDTO response = new();

        string alias = GetAlias();

        if (string.IsNullOrEmpty(alias))
        {
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        }

        try
        {
            // All four permissions are asked in one call; GetValueOrDefault below makes any code
            // missing from the returned dictionary count as not granted.
            Dictionary<string, bool> permisos = await _sistemaConfigService.CheckPermisosAsync(
                alias,
                PermisoAlta,
                PermisoEliminar,
                "VERDETACOM",
                "CONTAPRESU"
            );

            Dictionary<string, ParametrosModel> parametros = await _sistemaConfigService.GetParametrosAsync(alias);

            response.AltaMovBan = permisos.GetValueOrDefault(PermisoAlta);
            response.ElimMovBan = permisos.GetValueOrDefault(PermisoEliminar);
            response.VerDetACom = permisos.GetValueOrDefault("VERDETACOM");
            response.ContaPresuPermiso = permisos.GetValueOrDefault("CONTAPRESU");

            // CONTAPRESU is both a user permission and a system parameter; the screen gets each
            // separately, while ConsultarEnEmpresaAsync requires both to show presupuestario rows.
            response.ContaPresuParametro = GetParametroBool(parametros, "CONTAPRESU");
            response.BlockConci = GetParametroBool(parametros, "BLOCKCONCI");
            // GraAsiCon is read from the same CONCIFECHA parameter that ObtenerLookupsAsync
            // exposes as ConciliaFecha.
            response.GraAsiCon = GetParametroBool(parametros, "CONCIFECHA");
            response.EsSupervisor = await _sistemaConfigService.EsUsuarioSupervisorAsync(alias);

            return response;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en LibroBancoService.ObtenerPermisosAsync");

            return FallarGenerico(response, "No se pudieron obtener los permisos de la pantalla.");
        }
    }

    /// <summary>
    /// True only when the code exists and its Boole1 is true; TryGetValue short-circuits, so a
    /// missing code never reaches the null-coalescing step.
    /// </summary>
    internal static bool GetParametroBool(Dictionary<string, ParametrosModel> parametros, string codigo)
    {
        return parametros.TryGetValue(codigo, out ParametrosModel? parametro) && (parametro.Boole1 ?? false);
    }

    #endregion

    #region Consulta

    /// <inheritdoc />
    public Task<LibroBancoResponseDTO> ConsultarAsync(LibroBancoFiltrosDTO filtros)
    {
        // Uses the caller's alias from claims; ConsultarEnEmpresaAsync is the variant that lets
        // another service pass a company alias directly.
        return ConsultarEnEmpresaAsync(GetAlias(), filtros);
    }

    /// <inheritdoc />
    public async Task<LibroBancoResponseDTO> ConsultarEnEmpresaAsync(string alias, LibroBancoFiltrosDTO filtros)
    {
        LibroBancoResponseDTO response = new();

        if (string.IsNullOrEmpty(alias))
        {
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        }

        // A zero or negative account number is rejected before any database access.
        if (filtros.CuentaBancaria <= 0)
        {
            return FallarParametro(response, "Debe seleccionar una cuenta bancaria.");
        }

        try
        {
            using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

            // Existence check only; a disabled account is still listed, and the flag is returned
            // so the screen can show it as read-only.
            var cuenta = await db.Cuebancos.AsNoTracking()
                .Where(c => c.Numero == filtros.CuentaBancaria)
                .Select(c => new { c.Deshab })
                .FirstOrDefaultAsync();

            if (cuenta == null)
            {
                return FallarNotFound(response, "La cuenta bancaria no existe.");
            }

            response.CuentaDeshabilitada = cuenta.Deshab ?? false;

            bool esSupervisor = await _sistemaConfigService.EsUsuarioSupervisorAsync(alias);

            Dictionary<string, bool> permisos = await _sistemaConfigService.CheckPermisosAsync(alias, "CONTAPRESU");

            Dictionary<string, ParametrosModel> parametros = await _sistemaConfigService.GetParametrosAsync(alias);

            // Presupuestario rows are shown only when the user has the CONTAPRESU permission and
            // the CONTAPRESU parameter is on; either one missing hides them.
            bool verConvencional = (permisos.GetValueOrDefault("CONTAPRESU")) && GetParametroBool(parametros, "CONTAPRESU");

            // The base query applies the account, conciliation, movement-type and cost-center
            // filters once, so the opening balance and the listed rows share exactly the same
            // selection.
            IQueryable<LibroBancoJoinRow> baseQuery = LibroBancoQuery.CrearQueryBase(
                db,
                filtros.CuentaBancaria,
                filtros.Conciliado,
                filtros.OperadorMovimiento,
                filtros.Movimiento,
                filtros.CentroCosto
            );

            // Without a Desde date there is no earlier period, so the opening balance stays 0 and
            // the listing starts from the first movement.
            decimal saldoInicial = 0m;

            if (filtros.Desde.HasValue)
            {
                DateTime desde = filtros.Desde.Value.Date;

                IQueryable<LibroBancoJoinRow> anteriores = LibroBancoService.AplicarFiltroFechaAnterior(baseQuery, filtros.TipoFecha, desde);

                // Signed sum in SQL: a type whose Signo is "-" subtracts its amount, any other
                // sign adds it; the nullable cast plus ?? 0m covers the case of no earlier rows,
                // where SUM yields null.
                saldoInicial = await anteriores.SumAsync(r =>
                    (decimal?)(r.T.Signo == "-" ? -r.M.Monto : r.M.Monto)
                ) ?? 0m;
            }

            // Desde is applied to the same date column used for the opening balance, so a movement
            // falls either before Desde or in the range, never both.
            IQueryable<LibroBancoJoinRow> query = LibroBancoService.AplicarFiltroRango(baseQuery, filtros.TipoFecha, filtros.Desde, filtros.Hasta);

            /// La fecha elegida ordena; el asiento y el renglón desempatan.
            query = filtros.TipoFecha switch
            {
                1 => query.OrderBy(r => r.M.Fecven).ThenBy(r => r.M.Asient).ThenBy(r => r.M.Reglon),
                2 => query.OrderBy(r => r.M.Feccon).ThenBy(r => r.M.Asient).ThenBy(r => r.M.Reglon),
                _ => query.OrderBy(r => r.M.Fecha).ThenBy(r => r.M.Asient).ThenBy(r => r.M.Reglon),
            };

            // The projection runs in SQL and MapearFila converts each row afterwards; the running
            // balances below rely on the order set just above.
            List<LibroBancoFilaInterna> internas = await LibroBancoQuery.Proyectar(db, query).ToListAsync();

            // The comprobante filter is applied in memory after the query, because balances must
            // still include rows it hides.
            string? nrocom = filtros.NrocomLike?.Trim();

            // saldoAcu continues from the opening balance, while saldoMov only accumulates the
            // rows of the requested range.
            decimal saldoAcu = saldoInicial;
            decimal saldoMov = 0m;
            decimal totalDebe = 0m;
            decimal totalHaber = 0m;

            foreach (LibroBancoFilaInterna movA in internas)
            {
                LibroBancoFilaDTO mov = LibroBancoQuery.MapearFila(movA);

                /// Los saldos se acumulan antes de filtrar: las filas que no se muestran igual
                /// cuentan en el saldo.
                saldoAcu += mov.Haber - mov.Debe;
                saldoMov += mov.Haber - mov.Debe;

                // Example: opening 100, a row with Haber 50 gives SalAcu 150 and Saldo 50; a
                // following hidden row with Debe 20 still moves them to 130 and 30.
                mov.SalAcu = saldoAcu;
                mov.Saldo = saldoMov;

                // Hidden movements are kept only for supervisors; their amounts already entered
                // the balances above, so the printed running balance can jump over a skipped row.
                if (mov.Oculta && !esSupervisor)
                {
                    continue;
                }

                if (mov.Presup && !verConvencional)
                {
                    continue;
                }

                // Case-insensitive substring match; when the filter is set, rows with a null
                // Nrocom are always dropped.
                if (!string.IsNullOrEmpty(nrocom))
                {
                    if (mov.Nrocom == null || !mov.Nrocom.Contains(nrocom, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }

                // NroAsiento of zero or less means no entry filter.
                if (filtros.NroAsiento > 0 && mov.Asient != filtros.NroAsiento)
                {
                    continue;
                }

                // Debit and credit totals add only the rows actually returned, unlike the
                // balances, so TotalCreditos minus TotalDebitos need not equal SaldoFinal minus
                // SaldoInicial.
                totalDebe += mov.Debe;
                totalHaber += mov.Haber;

                response.Filas.Add(mov);
            }

            // Math.Round with two decimals uses the default to-even rounding here, so 2.345
            // becomes 2.34.
            response.SaldoInicial = Math.Round(saldoInicial, 2);
            response.TotalDebitos = Math.Round(totalDebe, 2);
            response.TotalCreditos = Math.Round(totalHaber, 2);
            // SaldoFinal is the last running balance, counting every row in range, including those
            // hidden or filtered out of the listing.
            response.SaldoFinal = Math.Round(saldoAcu, 2);

            return response;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en LibroBancoService.ConsultarAsync cuenta {Cuenta}", filtros.CuentaBancaria);

            return FallarGenerico(response, "No se pudo consultar el libro banco.");
        }
    }

    /// <summary>
    /// Los movimientos anteriores a la fecha Desde, según la columna de fecha elegida, para el saldo anterior.
    /// </summary>
    private static IQueryable<LibroBancoJoinRow> AplicarFiltroFechaAnterior(IQueryable<LibroBancoJoinRow> query, int tipoFecha, DateTime desde)
    {
        // TipoFecha 1 is the due date, 2 the conciliation date, any other value the load date; in
        // SQL a null date fails the comparison, so unconciliated rows never enter a Feccon opening
        // balance.
        return tipoFecha switch
        {
            1 => query.Where(r => r.M.Fecven < desde),
            2 => query.Where(r => r.M.Feccon < desde),
            _ => query.Where(r => r.M.Fecha < desde),
        };
    }

    /// <summary>
    /// El rango de la columna que la pantalla eligió para filtrar (vencimiento, conciliación o
    /// carga): el <c>Desde</c> a la medianoche y el <c>Hasta</c> al final de su día. Si la pantalla
    /// no manda fechas no acota.
    /// </summary>
    private static IQueryable<LibroBancoJoinRow> AplicarFiltroRango(IQueryable<LibroBancoJoinRow> query, int tipoFecha, DateTime? desde, DateTime? hasta)
    {
        // Desde is cut to its date so the whole first day is included whatever time the screen
        // sent.
        if (desde.HasValue)
        {
            DateTime fechaDesde = desde.Value.Date;

            query = tipoFecha switch
            {
                1 => query.Where(r => r.M.Fecven >= fechaDesde),
                2 => query.Where(r => r.M.Feccon >= fechaDesde),
                _ => query.Where(r => r.M.Fecha >= fechaDesde),
            };
        }

        if (hasta.HasValue)
        {
            // Hasta becomes midnight of the next day with a strict "<", so movements stamped at
            // any time of the Hasta day still match.
            DateTime siguiente = hasta.Value.Date.AddDays(1);

            query = tipoFecha switch
            {
                1 => query.Where(r => r.M.Fecven < siguiente),
                2 => query.Where(r => r.M.Feccon < siguiente),
                _ => query.Where(r => r.M.Fecha < siguiente),
            };
        }

        return query;
    }

    #endregion

    #region Alta

    /// <inheritdoc />
    public async Task<LibroBancoAgregarResponseDTO> AgregarMovimientoAsync(LibroBancoAgregarRequestDTO request)
    {
        LibroBancoAgregarResponseDTO response = new();

        string alias = GetAlias();

        if (string.IsNullOrEmpty(alias))
        {
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        }

        // The permission is checked before the request is validated, so a user without ALTAMOVBAN
        // learns nothing about which fields are wrong.
        bool tienePermiso = await _sistemaConfigService.TienePermisoAsync(alias, PermisoAlta);

        if (!tienePermiso)
        {
            return FallarUnauthorized(response, "No tiene permiso para agregar movimientos de libro banco.");
        }

        if (request.CuentaBancaria <= 0)
        {
            return FallarParametro(response, "Debe seleccionar una cuenta bancaria.");
        }

        if (request.TipoMovimiento <= 0)
        {
            return FallarParametro(response, "Debe seleccionar el tipo de movimiento.");
        }

        if (request.Monto <= 0)
        {
            return FallarParametro(response, "El monto debe ser mayor a cero.");
        }

        short respon = GetUsuarioInterno();

        if (respon <= 0)
        {
            return FallarUnauthorized(response, "No se pudo determinar el usuario responsable.");
        }

        // A default (unset) date means today; the due date falls back to the movement date, never
        // to today directly.
        DateTime fecha = request.Fecha == default ? DateTime.Today : request.Fecha.Date;
        DateTime fechaVencimiento = request.FechaVencimiento == default ? fecha : request.FechaVencimiento.Date;

        try
        {
            using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

            // Inner join with Bancos: an account whose bank row is missing is reported as not
            // existing; the bank name is kept for the line observation.
            var cuenta = await db.Cuebancos.AsNoTracking()
                .Where(c => c.Numero == request.CuentaBancaria)
                .Join(db.Bancos.AsNoTracking(),
                    c => c.Banco,
                    b => b.Numero,
                    (c, b) => new { c.Cuenta, c.Deshab, c.Moneda, NombreBanco = b.Nombre })
                .FirstOrDefaultAsync();

            if (cuenta == null)
            {
                return FallarNotFound(response, "La cuenta bancaria no existe.");
            }

            if (cuenta.Deshab == true)
            {
                return FallarParametro(response, "La cuenta bancaria está deshabilitada.");
            }

            // An account ending in "0000" is a rubro, not a postable account, so a journal line
            // against it is refused before anything is written.
            if (EsCuentaNoImputable(cuenta.Cuenta))
            {
                return FallarParametro(response, "La cuenta contable de la cuenta bancaria no es imputable. Revisá la configuración de la cuenta.");
            }

            CodbancosModel? tipo = await db.Codbancos.AsNoTracking()
                .FirstOrDefaultAsync(t => t.Numero == (short)request.TipoMovimiento);

            if (tipo == null)
            {
                return FallarNotFound(response, "El tipo de movimiento no existe.");
            }

            // System types are generated by other processes and cannot be entered here, even
            // though the lookups still list them.
            if (tipo.Sistem == true)
            {
                return FallarParametro(response, "El tipo de movimiento es reservado del sistema y no admite alta manual.");
            }

            string ctaMovi;

            short monedaContra = 0;
            short numeroContra = 0;

            // Contra types move money between two bank accounts: the counterpart line goes to the
            // other bank's contable account, and a second MOVBANCOS row is written for it later.
            if (tipo.Contra == true)
            {
                if (request.CuentaContra <= 0)
                {
                    return FallarParametro(response, "Elegí la cuenta bancaria que recibe el contramovimiento.");
                }

                if (request.TipoMovimientoContra <= 0)
                {
                    return FallarParametro(response, "Elegí el tipo de movimiento de la contracuenta.");
                }

                var contra = await db.Cuebancos.AsNoTracking()
                    .Where(c => c.Numero == request.CuentaContra)
                    .Select(c => new { c.Numero, c.Cuenta, c.Moneda })
                    .FirstOrDefaultAsync();

                if (contra == null)
                {
                    return FallarNotFound(response, "La contracuenta bancaria no existe.");
                }

                bool tipoContraExiste = await db.Codbancos.AsNoTracking()
                    .AnyAsync(t => t.Numero == (short)request.TipoMovimientoContra);

                if (!tipoContraExiste)
                {
                    return FallarNotFound(response, "El tipo de movimiento de la contracuenta no existe.");
                }

                ctaMovi = contra.Cuenta;

                // Currency 0 is treated as currency 1 here and for the main account, so both sides
                // compare on the same scale.
                monedaContra = contra.Moneda == 0 ? (short)1 : contra.Moneda;
                numeroContra = contra.Numero;
            }
            else if (EsCuentaNoImputable(tipo.Cuenta))
            {
                string? elegida = request.CuentaImputacion?.Trim();

                if (string.IsNullOrEmpty(elegida))
                {
                    return FallarParametro(response, $"La cuenta del tipo ({tipo.Cuenta}) es un rubro: elegí la subcuenta imputable donde va el movimiento.");
                }

                // Example: type account "08010000" gives prefix "0801"; "08010003" passes the
                // prefix test, "08020003" does not.
                string prefijoRubro = PrefijoRubro(tipo.Cuenta);

                // The chosen account must not itself end in "0000", must sit under the rubro, and
                // must exist in the plan with Habili not false; a null Habili counts as enabled.
                bool imputable = !EsCuentaNoImputable(elegida)
                    && elegida.StartsWith(prefijoRubro, StringComparison.Ordinal)
                    && await db.Plancuentas.AsNoTracking()
                        .AnyAsync(p => p.Cuenta == elegida && p.Habili != false);

                if (!imputable)
                {
                    return FallarParametro(response, $"La cuenta {elegida} no es una subcuenta imputable y habilitada del rubro {tipo.Cuenta}. Elegí otra.");
                }

                ctaMovi = elegida;
            }
            else
            {
                ctaMovi = tipo.Cuenta;
            }

            int turnoCaja = 0;

            // Looks up whether the counterpart account belongs to a cash box; the default short?
            // result is null when no box uses it, which skips the whole cash check.
            short? cajaDeCuenta = await db.Ctacaja.AsNoTracking()
                .Join(db.Plancuentas.AsNoTracking(),
                    cc => cc.Ctacaj,
                p => p.Cuenta,
              (cc, p) => new { cc, p })
                .Where(x => x.p.Cuenta == ctaMovi)
                .Select(x => x.cc.Caja)
                .FirstOrDefaultAsync();

            // For a box-linked account the entry must attach to an open shift (Feccie null) of
            // that box, taking the highest Nromov; without permission turnoCaja stays 0 and the
            // request fails.
            if (cajaDeCuenta.HasValue && cajaDeCuenta.Value > 0)
            {
                if (await _sistemaConfigService.TienePermisoCajaAsync(alias, cajaDeCuenta.Value))
                {
                    turnoCaja = await db.Movcajas.AsNoTracking()
                        .Where(m => m.Nrocaj == cajaDeCuenta.Value && m.Feccie == null)
                        .OrderByDescending(m => m.Nromov)
                        .Select(m => m.Nromov)
                        .FirstOrDefaultAsync();
                }

                if (turnoCaja <= 0)
                {
                    return FallarParametro(response, "No tenés permiso o no hay una caja abierta para la cuenta del movimiento. Abrí un turno de esa caja (o pedí el permiso) y volvé a grabar.");
                }
            }

            Dictionary<string, ParametrosModel> parametros = await _sistemaConfigService.GetParametrosAsync(alias);

            DateTime fechaAsiento = fecha;

            // For VAT-relevant types the entry date is clamped into the FECIVA window; e.g. a date
            // before Fecha1 is moved up to Fecha1. The MOVBANCOS rows keep the original date.
            if (tipo.Afeiva == true || tipo.Libiva == true)
            {
                if (parametros.TryGetValue("FECIVA", out ParametrosModel? ventanaIva))
                {
                    if (ventanaIva.Fecha1 is DateTime desde && fechaAsiento < desde.Date)
                    {
                        fechaAsiento = desde.Date;
                    }

                    if (ventanaIva.Fecha2 is DateTime hasta && fechaAsiento > hasta.Date)
                    {
                        fechaAsiento = hasta.Date;
                    }
                }
            }

            short monedaCuenta = cuenta.Moneda == 0 ? (short)1 : cuenta.Moneda;

            // With no contra, monedaContra is 0, so any account currency other than 1 counts as
            // foreign; contra-foreign means the main account is local or matches, but the contra
            // account's currency differs.
            bool esExtranjera = monedaCuenta != 1 && monedaCuenta != monedaContra;
            bool esContraExtranjera = !esExtranjera && tipo.Contra == true && monedaCuenta != monedaContra;

            decimal tasa = 0m;
            string? cuentaNV = null;

            if (esExtranjera || esContraExtranjera)
            {
                // A rate typed on the request wins; otherwise CajasService supplies it for the
                // foreign currency on the movement date.
                tasa = request.Tasa > 0
                    ? request.Tasa
                    : await CajasService.ObtenerTasaAsync(db, esExtranjera ? monedaCuenta : monedaContra, fecha);

                // The first plan account flagged Gencta, by account order, receives exchange
                // differences; without one no foreign entry can balance, so the request stops.
                cuentaNV = await db.Plancuentas.AsNoTracking()
                    .Where(p => p.Gencta == true)
                    .OrderBy(p => p.Cuenta)
                    .Select(p => p.Cuenta)
                    .FirstOrDefaultAsync();

                if (string.IsNullOrEmpty(cuentaNV))
                {
                    return FallarParametro(response, "No se encontró la cuenta para diferencia de cambio. Marcá una cuenta del plan como generadora de diferencia de cambio.");
                }
            }

            // Cost center 1 is used when none is sent.
            short cencos = request.CentroCosto > 0 ? request.CentroCosto : (short)1;

            // The observation adds the movement type number after the user's text and is cut to 50
            // characters; an empty result becomes an empty string.
            string observMov = TruncarFirebird(
                $"{request.Obsolmedorn?.Trim()} {request.TipoMovimiento}".Trim(),
                50
            ) ?? string.Empty;

            // Trimming spaces and dashes removes the leading " - " when the user typed nothing,
            // leaving just the bank name.
            string observRenglon = TruncarFirebird(
                $"{request.Obsolmedorn?.Trim()} - {cuenta.NombreBanco}".Trim(' ', '-'),
                50
            ) ?? string.Empty;

            List<RenglonBanco> renglones = ArmarRenglones(
                tipo.Signo,
                cuenta.Cuenta,
                ctaMovi,
                cuentaNV,
                request.Monto,
                tasa,
                esExtranjera,
                esContraExtranjera
            );

            /// El depósito del asiento es el del usuario responsable.
            short deposi = await db.Usuarios.AsNoTracking().Where(u => u.Numero == respon).Select(u => u.Deposi)
                .FirstOrDefaultAsync();

            if (deposi == 0)
            {
                deposi = 1;
            }

            // The execution strategy may rerun the whole lambda on a transient failure, so the
            // transaction and sequence number are taken inside it.
            IExecutionStrategy strategy = db.Database.CreateExecutionStrategy();

            LibroBancoAgregarResponseDTO resultadoTx = await strategy.ExecuteAsync(async () =>
            {
                await using IDbContextTransaction transaction = await db.Database.BeginTransactionAsync();

                try
                {
                    // The entry number comes from the sequence service within the transaction, and
                    // Asinum repeats it.
                    int asiNumero = await _pkSequenceService.GetNextAsync<AsientosModel>(db);

                    await db.Asientos.AddAsync(new AsientosModel
                    {
                        Numero = asiNumero,
                        Fecha = fechaAsiento,
                        Concep = TruncarFirebird(observMov, 250),
                        Tipo = 1,
                        Oculta = false,
                        Deposi = deposi,
                        Asidep = deposi,
                        Asinum = asiNumero,
                        Respon = respon,
                        Unineg = 1,
                        Fecing = DateTime.Now,
                        Presup = false,
                        Subtip = 0,
                        Hora = DateTime.Now.TimeOfDay,
                    });

                    // The header is saved before the lines so the DETASIENTOS rows added next
                    // refer to an existing entry.
                    await db.SaveChangesAsync();

                    short reglonBanco = 0;
                    short reglonContra = 0;

                    short secuencia = 0;

                    // Line numbers start at 1 in ArmarRenglones order; the bank line's and the
                    // counterpart line's numbers are kept so each MOVBANCOS row points at its own
                    // journal line.
                    foreach (RenglonBanco renglon in renglones)
                    {
                        secuencia++;

                        if (renglon.EsBanco)
                        {
                            reglonBanco = secuencia;
                        }
                        if (renglon.EsContrapartida)
                        {
                            reglonContra = secuencia;
                        }

                        await db.Detasientos.AddAsync(new DetasientosModel
                        {
                            Numero = asiNumero,
                            Reglon = secuencia,
                            Cuenta = renglon.Cuenta,
                            Tipo = renglon.Tipo,
                            Monto = renglon.Monto,
                            Observ = observRenglon,
                            Cencos = cencos,
                            Tasa = renglon.Tasa,
                        });
                    }

                    // The cash link is only written when the account belongs to a box, and then
                    // always points at the open shift found earlier.
                    if (turnoCaja > 0)
                    {
                        await db.Asixcaja.AddAsync(new AsixcajaModel
                        {
                            Asient = asiNumero,
                            Nromov = turnoCaja,
                        });
                    }

                    await db.SaveChangesAsync();

                    // The VAT rate is stored only for types that affect VAT; otherwise 0, whatever
                    // the request carried.
                    decimal alicuota = tipo.Afeiva == true ? request.Alicuota : 0m;
                    string? nrocom = TruncarFirebird(request.NroComprobante?.Trim(), 20);

        var movBancario = new MovbancosModel
        {
          Numero = request.CuentaBancaria,
          Asient = asiNumero,
          Reglon = reglonBanco,
          Fecha = fecha,
          Fecven = fechaVencimiento,
          Tipmov = request.TipoMovimiento,
          Monto = request.Monto,
          Observ = observMov,
          Nrocom = nrocom,
          Alicuo = alicuota,
        };

        await db.Movbancos.AddAsync(movBancario);

        // numeroContra is non-zero only on the contra branch, so plain movements write a single
        // MOVBANCOS row.
        if (numeroContra > 0)
        {
          /// La contracuenta queda en su moneda (misma lógica de conversión).
          decimal montoContra = monedaCuenta == monedaContra
            ? request.Monto
            : monedaCuenta > 1
                ? Math.Round(tasa * request.Monto, 2, MidpointRounding.AwayFromZero)
                : Math.Round(request.Monto / tasa, 2, MidpointRounding.AwayFromZero);

          var movContra = new MovbancosModel
          {
            Numero = numeroContra,
            Asient = asiNumero,
            Reglon = reglonContra,
            Fecha = fecha,
            Fecven = fechaVencimiento,
            Tipmov = request.TipoMovimientoContra,
            Monto = montoContra,
            Observ = observMov,
            Nrocom = nrocom,
            Alicuo = alicuota,
          };

          await db.Movbancos.AddAsync(movContra);
        }

                    // The log is written through the same context before commit, so a logging
                    // failure rolls back the whole entry.
                    await db.SaveChangesAsync();

                    await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(
                        db,
                        respon,
                        PermisoAlta,
                        $"Alta movimiento libro banco cta {request.CuentaBancaria} tipo {request.TipoMovimiento} monto {request.Monto:N2}",
                        asiNumero
                    );

                    await transaction.CommitAsync();

                    response.NumeroAsiento = asiNumero;

                    return response;
                }
                catch
                {
                    // Rollback then rethrow, so the outer catch logs the error and returns the
                    // generic failure message.
                    await transaction.RollbackAsync();

                    throw;
                }
            });

            return resultadoTx;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en LibroBancoService.AgregarMovimientoAsync cuenta {Cuenta}", request.CuentaBancaria);

            return FallarGenerico(response, "No se pudo grabar el movimiento de libro banco.");
        }
    }

    /// <summary>
    /// Los renglones contables del movimiento: la cuenta bancaria va al Debe si el signo del tipo no es '-' (al
    /// Haber si lo es) y la contrapartida al lado contrario.
    /// <list type="bullet">
    ///   <item>Extranjera: la contrapartida lleva TASA×MONTO redondeado.</item>
    ///   <item>Contra-extranjera: la contrapartida lleva MONTO/TASA redondeado.</item>
    ///   <item>Si el monto convertido difiere del de la cuenta bancaria, la diferencia va a la cuenta de
    ///     diferencia de cambio del lado que balancea el asiento. TASA en todas las líneas convertidas.</item>
    /// </list>
    /// </summary>
    private static List<RenglonBanco> ArmarRenglones(
        string? signo,
        string cuentaBanco,
        string ctaMovi,
        string? cuentaDifCambio,
        decimal monto,
        decimal tasa,
        bool esExtranjera,
        bool esContraExtranjera)
    {
        // Any sign other than "-", including null, is treated as money coming into the bank.
        bool esEntrada = signo != "-";

        string tipoDeuda = esEntrada ? "D" : "H";
        string tipoHaber = esEntrada ? "H" : "D";

        List<RenglonBanco> r = [];

        if (esExtranjera)
        {
            // Example foreign entry: 100 at rate 1.5 gives 150; bank 100 and difference 50 go on
            // the bank's side, counterpart 150 on the other, both sides totalling 150.
            decimal convertida = Math.Round(tasa * monto, 2, MidpointRounding.AwayFromZero);
            decimal dif = convertida - monto;

            r.Add(new RenglonBanco(cuentaBanco, tipoDeuda, monto, tasa, true, false));

            if (dif != 0m)
            {
                r.Add(new RenglonBanco(cuentaDifCambio!, dif > 0m ? tipoDeuda : tipoHaber, Math.Abs(dif), tasa, false, false));
            }

            r.Add(new RenglonBanco(ctaMovi, tipoHaber, convertida, tasa, false, true));
        }
        else if (esContraExtranjera)
        {
            // Example contra-foreign: 150 at rate 1.5 gives 100; bank 150 on one side, counterpart
            // 100 plus difference 50 on the other.
            decimal convertida = Math.Round(monto / tasa, 2, MidpointRounding.AwayFromZero);
            decimal dif = monto - convertida;

            r.Add(new RenglonBanco(cuentaBanco, tipoDeuda, monto, tasa, true, false));

            if (dif != 0m)
            {
                r.Add(new RenglonBanco(cuentaDifCambio!, dif > 0m ? tipoHaber : tipoDeuda, Math.Abs(dif), tasa, false, false));
            }

            r.Add(new RenglonBanco(ctaMovi, tipoHaber, convertida, tasa, false, true));
        }
        else
        {
            // Same-currency entries use two lines of equal amount and a zero rate.
            r.Add(new RenglonBanco(cuentaBanco, tipoDeuda, monto, 0m, true, false));
            r.Add(new RenglonBanco(ctaMovi, tipoHaber, monto, 0m, false, true));
        }

        return r;
    }

    /// <summary>
    /// One journal line to be written: account, "D"/"H", amount, rate and whether it is the bank
    /// line or the counterpart line.
    /// </summary>
    private sealed record RenglonBanco(
        string Cuenta,
        string Tipo,
        decimal Monto,
        decimal? Tasa,
        bool EsBanco,
        bool EsContrapartida);

    #endregion

    #region Eliminación

    /// <inheritdoc />
    public async Task<ResponseModelDTO> EliminarMovimientoAsync(LibroBancoEliminarRequestDTO request)
    {
        ResponseModelDTO response = new();

        string alias = GetAlias();

        if (string.IsNullOrEmpty(alias))
        {
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        }

        bool tienePermiso = await _sistemaConfigService.TienePermisoAsync(alias, PermisoEliminar);

        if (!tienePermiso)
        {
            return FallarUnauthorized(response, "No tiene permiso para eliminar movimientos de libro banco.");
        }

        short respon = GetUsuarioInterno();

        if (respon <= 0)
        {
            return FallarUnauthorized(response, "No se pudo determinar el usuario responsable.");
        }

        try
        {
            using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

            // Loaded with tracking because this same instance is removed later in the transaction.
            MovbancosModel? mov = await db.Movbancos.FirstOrDefaultAsync(m =>
                m.Numero == request.Numero
                && m.Asient == request.Asient
                && m.Reglon == request.Reglon
            );

            if (mov == null)
            {
                return FallarNotFound(response, "El movimiento de libro banco no existe.");
            }

            // Any MOVCONTABLES row on the entry means a document owns it, and deleting here would
            // leave that document without its entry.
            bool contraAsociado = await db.Movcontables.AsNoTracking()
                .AnyAsync(x => x.Asient == mov.Asient);

            if (contraAsociado)
            {
                return FallarParametro(response, "El asiento está asociado a un comprobante. Elimine el comprobante desde su pantalla de origen.");
            }

            // Other bank rows on the same entry; at most one is allowed and it must be on a
            // different bank account. Example: movement on account 3 and contra on 5 passes, two
            // rows on account 3 do not.
            List<MovbancosModel> otrosMov = await db.Movbancos.Where(x => x.Asient == mov.Asient
                        && !(x.Numero == mov.Numero && x.Reglon == mov.Reglon)).ToListAsync();

            if (otrosMov.Count > 1 || otrosMov.Any(o => o.Numero == mov.Numero))
            {
                return FallarParametro(response, "El asiento tiene otros movimientos bancarios además del contramovimiento. Eliminalo desde la pantalla que lo generó.");
            }

            List<MovbancosModel> movimientos = new() { mov };
            movimientos.AddRange(otrosMov);

            Dictionary<string, ParametrosModel> parametros = await _sistemaConfigService.GetParametrosAsync(alias);

            // With BLOCKCONCI on, a conciliation date on any day other than today blocks deletion,
            // for the movement or its contra.
            if (GetParametroBool(parametros, "BLOCKCONCI"))
            {
                if (movimientos.Any(m => m.Feccon.HasValue && m.Feccon.Value.Date != DateTime.Today))
                {
                    return FallarParametro(response, "El movimiento está conciliado y el parámetro de bloqueo impide eliminarlo. Desconcílielo primero.");
                }
            }

            foreach (MovbancosModel m in movimientos)
            {
                // Each movement is checked separately against ASIXMOVBAN, keyed by account, entry
                // and line.
                bool conciliado = await db.Asixmovban.AsNoTracking()
                    .AnyAsync(x => x.Movban == m.Numero && x.Asiban == m.Asient && x.Regban == m.Reglon);

                if (conciliado)
                {
                    return FallarParametro(response, "El movimiento tiene un asiento de conciliación asociado. Desconcílielo antes de eliminarlo.");
                }
            }

            IExecutionStrategy strategy = db.Database.CreateExecutionStrategy();

            ResponseModelDTO resultadoTx = await strategy.ExecuteAsync(async () =>
            {
                await using IDbContextTransaction transaction = await db.Database.BeginTransactionAsync();

                try
                {
                    // Bank rows go first, then lines and cash links, then the header, so no child
                    // row is left referring to a deleted header.
                    db.Movbancos.RemoveRange(movimientos);

                    await db.SaveChangesAsync();

                    List<DetasientosModel> detalles = await db.Detasientos
                        .Where(d => d.Numero == mov.Asient)
                        .ToListAsync();

                    db.Detasientos.RemoveRange(detalles);

                    List<AsixcajaModel> enlacesCaja = await db.Asixcaja
                        .Where(x => x.Asient == mov.Asient)
                        .ToListAsync();

                    db.Asixcaja.RemoveRange(enlacesCaja);

                    await db.SaveChangesAsync();

                    AsientosModel? asiento = await db.Asientos
                        .FirstOrDefaultAsync(a => a.Numero == mov.Asient);

                    // A missing header is tolerated; the bank rows and lines are still removed.
                    if (asiento != null)
                    {
                        db.Asientos.Remove(asiento);
                    }

                    await db.SaveChangesAsync();

                    // The log uses the deleted movement's own account, entry and amount, since the
                    // request only carries the keys.
                    await _useCaseEventLogService.AppendLogWithUseCaseCodeAsync(
                        db,
                        respon,
                        PermisoEliminar,
                        $"Eliminación movimiento libro banco cta {mov.Numero} asiento {mov.Asient} monto {mov.Monto:N2}",
                        mov.Asient
                    );

                    await transaction.CommitAsync();

                    return response;
                }
                catch
                {
                    await transaction.RollbackAsync();

                    throw;
                }
            });

            return resultadoTx;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en LibroBancoService.EliminarMovimientoAsync asiento {Asiento}", request.Asient);

            return FallarGenerico(response, "No se pudo eliminar el movimiento de libro banco.");
        }
    }

    #endregion

    #region Detalle

    /// <inheritdoc />
    public async Task<LibroBancoAsientoResponseDTO> ObtenerAsientoAsync(int numeroAsiento)
    {
        LibroBancoAsientoResponseDTO response = new();

        string alias = GetAlias();

        if (string.IsNullOrEmpty(alias))
        {
            return FallarUnauthorized(response, "Alias de empresa no disponible.");
        }

        try
        {
            using SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);

            // Only the header fields shown are read; a missing entry returns NotFound before the
            // lines are queried.
            var asiento = await db.Asientos.AsNoTracking()
                .Where(a => a.Numero == numeroAsiento)
                .Select(a => new { a.Numero, a.Fecha, a.Concep })
                .FirstOrDefaultAsync();

            if (asiento == null)
            {
                return FallarNotFound(response, "El asiento no existe.");
            }

            response.Numero = asiento.Numero;
            response.Fecha = asiento.Fecha;
            response.Concepto = asiento.Concep?.Trim();

            // Inner join with the plan, so a line whose account is not in the plan is not
            // returned; Tipo decides the column and a null amount shows as 0.
            response.Renglones = await db.Detasientos.AsNoTracking()
    .Join(db.Plancuentas.AsNoTracking(),
        d => d.Cuenta,
        p => p.Cuenta,
        (d, p) => new { d, p })
    .Where(x => x.d.Numero == numeroAsiento)
    .OrderBy(x => x.d.Reglon)
    .Select(x => new LibroBancoAsientoRenglonDTO
    {
        Reglon = x.d.Reglon,
        Cencos = x.d.Cencos ?? 0,
        Cuenta = x.d.Cuenta,
        NombreCuenta = x.p.Descri,
        Debe = x.d.Tipo == "D" ? x.d.Monto ?? 0 : 0,
        Haber = x.d.Tipo == "H" ? x.d.Monto ?? 0 : 0,
        Tasa = x.d.Tasa,
        Observ = x.d.Observ
    })
    .ToListAsync();

            return response;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error en LibroBancoService.ObtenerAsientoAsync asiento {Asiento}", numeroAsiento);

            return FallarGenerico(response, "No se pudo obtener el asiento.");
        }
    }

    #endregion

    #region Helpers

    /// <summary>
    /// Blank accounts count as non-imputable too, so a type without an account can never be chosen
    /// or posted.
    /// </summary>
    private static bool EsCuentaNoImputable(string cuenta)
    {
        return string.IsNullOrWhiteSpace(cuenta) || cuenta.Trim().EndsWith("0000");
    }

    /// <summary>
    /// "08010000" -> "0801": el prefijo del rubro. Quita el sufijo "0000" y, mientras sigan
    /// ceros de relleno, los bloques de "000", "00" y "00".
    /// </summary>
    private static string PrefijoRubro(string cuenta)
    {
        // Example: "12000000" loses "0000" to give "1200", which does not end in "000", so "1200"
        // is returned; "1000000000" ends as "1".
        string t = cuenta.Trim();

        if (!t.EndsWith("0000", StringComparison.Ordinal))
        {
            return t;
        }

        t = t[..^4];

        if (t.EndsWith("000", StringComparison.Ordinal))
        {
            t = t[..^3];

            if (t.EndsWith("00", StringComparison.Ordinal))
            {
                t = t[..^2];

                if (t.EndsWith("00", StringComparison.Ordinal))
                {
                    t = t[..^2];
                }
            }
        }

        return t;
    }

    /// <summary>
    /// Null or empty text is returned unchanged; longer text keeps its first max characters.
    /// </summary>
    private static string? TruncarFirebird(string? texto, int max)
    {
        if (string.IsNullOrEmpty(texto))
        {
            return texto;
        }

        return texto.Length <= max ? texto : texto[..max];
    }

    #endregion
}
