/*
 * Manages comprobante definitions for the tenant database chosen by the JWT alias: it reports how
 * a comprobante is used, imports one from an exported package, and reads talonario numerators.
 * Each public method resolves the alias, creates its own DbContext and disposes it in a finally
 * block. The import runs inside the context's execution strategy and one transaction. It validates
 * the header, handles leftover deletion records, and enforces the overwrite, movement and 999-row
 * rules. Then it saves the header, removes the old talonario links, moves the use case and writes
 * autoasiento rows and links before committing. The private helpers pick the movement table from
 * the header's Tabla and query it.
 */
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Storage;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.DTOModels;
using SabioDbContext;
using System.Data.Common;
using System.IdentityModel.Tokens.Jwt;
using System.Linq.Expressions;
using System.Security.Claims;

namespace SabioAPI.Services;

/// <summary>
/// Alta / modificación / baja / validación de comprobantes (Construir Comprobantes).
/// Reemplaza al antiguo sp_ComproAB. Toda la edición queda bloqueada cuando el
/// comprobante ya tiene movimientos (<see cref="ComprobanteUsoDTO.PuedeEliminar"/>).
/// </summary>
public sealed partial class ComprobantesAdminService : ServiceErrorBase, IComprobantesAdminService
{
    #region ObtenerUsoAsync

    /// <summary>
    /// Devuelve el panorama de uso del comprobante: permite decidir si se puede
    /// eliminar (solo cuando está sin movimientos) y qué referencias tiene.
    /// </summary>
    public async Task<ComprobanteUsoDTO?> ObtenerUsoAsync(string codigo, CancellationToken cancellationToken = default)
    {
        // Without an alias no tenant database can be chosen, so the method returns null, the same
        // result a caller gets for an unknown code.
        string? alias = TryGetAliasFromJwt();
        if (string.IsNullOrEmpty(alias))
        {
            return null;
        }

        // Normalises the code so that " abc" and "ABC" look up the same row; a null code becomes
        // an empty string instead of throwing.
        codigo = (codigo ?? "").Trim().ToUpperInvariant();

        // The context is created per call and released in the finally block, so it is disposed on
        // every early return and on any exception.
        SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
        try
        {
            ComprobantesModel? com = await db.Comprobantes.AsNoTracking()
                .FirstOrDefaultAsync(c => c.Codigo == codigo, cancellationToken);

            if (com == null)
            {
                return null;
            }

            (int movimientos, DateTime? desde, DateTime? hasta) = await ResumirMovimientosAsync(db, com.Tabla, codigo, cancellationToken);

            // Movement count and first/last dates come from the table chosen by the header's
            // Tabla; for example, Tabla "CANCELATORIOS" is counted in Cancelatorios, and any
            // unrecognised origin falls back to MOVCONTABLES.
            var dto = new ComprobanteUsoDTO
            {
                Codigo = codigo,
                TablaMovimientos = TablaMovimientos(com.Tabla),
                Movimientos = movimientos,
                PrimerUso = desde,
                UltimoUso = hasta
            };

            dto.Talonarios = await db.Comproxtal.AsNoTracking()
                .CountAsync(x => x.Compro == codigo, cancellationToken);

            dto.LineasAutoasiento = await db.Autoasiento.AsNoTracking()
                .CountAsync(a => a.Compro == codigo, cancellationToken);

            dto.ComportamientosActivos = ContarComportamientos(com.Compor);

            // The use-case code is derived from the origin table and the comprobante code, the
            // same derivation RenombrarUsecaseAsync applies when the origin changes.
            dto.TieneUsecase = await db.Usecase.AsNoTracking()
                .AnyAsync(u => u.Codigo == UsecaseCodigoForTabla(com.Tabla, codigo), cancellationToken);

            // Other comprobantes whose Contra points at this code block deletion; the row for this
            // code itself is excluded, so a comprobante that is its own counter-document does not
            // block itself.
            dto.ReferenciadoPor = await db.Comprobantes.AsNoTracking()
                .Where(c => c.Contra == codigo && c.Codigo != codigo)
                .OrderBy(c => c.Codigo)
                .Select(c => new ComboItemDTO { Value = c.Codigo, Display = c.Descri })
                .ToListAsync(cancellationToken);

            // Movements are checked before references, so when both apply the reason given is the
            // movement count, formatted with the current culture's grouping, e.g. 1234 rows gives
            // "Tiene 1,234 movimiento(s)" under en-US.
            if (movimientos > 0)
            {
                dto.PuedeEliminar = false;
                dto.MotivoNoEliminable = $"Tiene {movimientos:N0} movimiento(s) en {dto.TablaMovimientos}.";
            }
            else if (dto.ReferenciadoPor.Count > 0)
            {
                dto.PuedeEliminar = false;
                // Lists the referencing codes comma-separated, e.g. "Lo usan como
                // contracomprobante: ABC, XYZ.".
                dto.MotivoNoEliminable =
                    "Lo usan como contracomprobante: " + string.Join(", ", dto.ReferenciadoPor.Select(r => r.Value)) + ".";
            }
            else
            {
                dto.PuedeEliminar = true;
            }

            return dto;
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    #endregion

    #region ImportarAsync

    /// <summary>
    /// Crea o pisa un comprobante con los datos de un archivo .cmpr.json
    /// (mismo modelo que el EXE guardaba en sp_ComproAB). El código de
    /// destino admite cualquier alfanumérico de 3 caracteres aunque no exista.
    /// </summary>
    public async Task<ComprobanteImportResultDTO> ImportarAsync(ComprobanteExportDTO dto, string codigoDestino, bool sobrescribir, CancellationToken cancellationToken = default)
    {
        // The import needs a tenant alias; without one it returns an unauthorized error before
        // touching any database.
        string? alias = TryGetAliasFromJwt();
        if (string.IsNullOrEmpty(alias))
        {
            return new ComprobanteImportResultDTO { Success = false, Error = CreateUnauthorizedError() };
        }

        // The null-conditional covers both a null package and a package without a header.
        if (dto?.Cabecera == null)
        {
            return new ComprobanteImportResultDTO { Success = false, Error = CreateParameterError("El archivo no contiene una definición de comprobante.") };
        }

        // Only format version 1 or lower is accepted; a version 2 file is rejected before any
        // database work.
        if (dto.Version > 1)
        {
            return new ComprobanteImportResultDTO
            {
                Success = false,
                Error = CreateParameterError($"El archivo usa el formato versión {dto.Version}; esta versión del ERP soporta hasta la 1.")
            };
        }

        // A blank target code falls back to the code inside the file; either way it is trimmed and
        // upper-cased, e.g. " x1z" becomes "X1Z".
        string codigo = (string.IsNullOrWhiteSpace(codigoDestino) ? dto.Cabecera.Codigo : codigoDestino)
            .Trim().ToUpperInvariant();

        // Validation runs on the final target code, so an import may write the package under a
        // different code as long as that code passes the same rules.
        string? errorValidacion = ValidarDatosCabecera(dto.Cabecera, codigo);
        if (errorValidacion != null)
        {
            return new ComprobanteImportResultDTO { Success = false, Error = CreateParameterError(errorValidacion) };
        }

        SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
        try
        {
            // El autoasiento y el numerador de talonario son serviciales mutables
            // (sp_NumeradorTalonarios): el reintento transparente por un abortado
            // puede levantar números dos veces. Si uno quedó huérfano, se descarta.
            IExecutionStrategy estrategia = db.Database.CreateExecutionStrategy();
            // The whole unit of work is inside the execution strategy, so if the configured
            // strategy replays it, it starts again from the temporaries reset and a fresh
            // transaction.
            return await estrategia.ExecuteAsync(async () =>
            {
                // Runs on the raw connection at the start of each attempt, before the transaction
                // is opened.
                AlretecTipos.ResetearTemporales(db.Database.GetDbConnection());
                using IDbContextTransaction tx = await db.Database.BeginTransactionAsync(cancellationToken);
                // An exception thrown in this block is rolled back, logged and turned into a
                // failed result instead of propagating to the strategy.
                try
                {
                    // Tracked on purpose: when overwriting, this same entity is modified and saved
                    // at the end.
                    ComprobantesModel? existente = await db.Comprobantes
                        .FirstOrDefaultAsync(c => c.Codigo == codigo, cancellationToken);

                    // Ídem recuperarSiPerdido de ComprobantesService.GrabarAsync;
                    // el journal ('03' revertido) sigue bloqueando.
                    if (existente == null)
                    {
                        // When no comprobante has the code, leftover deletion records for that
                        // same code are loaded so the code can be reused.
                        var zombis = await db.ReferenciasBorradas
                            .Where(z => z.Tipoconex == DbWebLocal.TipoLocalConex
                                     && z.Codtab == DbWebLocal.CodTabComprobante
                                     && z.Orden == DbWebLocal.OrdenBaja
                                     && z.Campo == codigo)
                            .ToListAsync(cancellationToken);
                        if (zombis.Count > 0)
                        {
                            // The import is blocked if one of these records carries the exported
                            // value, or, failing that, if any deletion record with the same
                            // connection type, table and order carries it, whatever its code.
                            string? journal = zombis.FirstOrDefault(z => z.Valor == DbWebLocal.ValorExportado)?.Valor
                                ?? (await db.ReferenciasBorradas.AnyAsync(z => z.Tipoconex == DbWebLocal.TipoLocalConex
                                        && z.Codtab == DbWebLocal.CodTabComprobante
                                        && z.Orden == DbWebLocal.OrdenBaja
                                        && z.Valor == DbWebLocal.ValorExportado, cancellationToken)
                                    ? DbWebLocal.ValorExportado
                                    : null);
                            if (journal != null)
                            {
                                await SafeRollbackAsync(tx, cancellationToken);
                                return new ComprobanteImportResultDTO
                                {
                                    Success = false,
                                    Error = CreateParameterError("El código tenía un comprobante eliminado y aún no se exportó el journal a la barra; no se puede recuperar automáticamente.")
                                };
                            }
                            // Otherwise the leftover records are removed and saved inside the
                            // transaction, so a later rollback restores them.
                            db.ReferenciasBorradas.RemoveRange(zombis);
                            await db.SaveChangesAsync(cancellationToken);
                        }
                    }

                    if (existente != null)
                    {
                        // An existing code without overwrite permission sets YaExiste, so the
                        // caller can ask the user and call again with sobrescribir set.
                        if (!sobrescribir)
                        {
                            await SafeRollbackAsync(tx, cancellationToken);
                            return new ComprobanteImportResultDTO
                            {
                                Success = false,
                                YaExiste = true,
                                Error = CreateParameterError($"Ya existe un comprobante {codigo} y no se indicó que se sobrescriba.")
                            };
                        }
                        // An existing comprobante with movements in its origin table is never
                        // overwritten.
                        if (await TieneMovimientosAsync(db, existente.Tabla, codigo, cancellationToken))
                        {
                            await SafeRollbackAsync(tx, cancellationToken);
                            return new ComprobanteImportResultDTO
                            {
                                Success = false,
                                Error = CreateParameterError($"El comprobante {codigo} tiene movimientos y no puede sobrescribirse.")
                            };
                        }
                    }
                    else
                    {
                        // The limit counts rows, not codes: with 999 comprobantes even an unused
                        // code such as "ZZZ" is refused.
                        int total = await db.Comprobantes.CountAsync(cancellationToken);
                        if (total >= 999)
                        {
                            await SafeRollbackAsync(tx, cancellationToken);
                            return new ComprobanteImportResultDTO
                            {
                                Success = false,
                                Error = CreateParameterError("El último código de comprobante es (999) ya está en uso; no se pueden cargar más comprobantes, elimine uno existente.")
                            };
                        }
                    }

                    // These defaults apply to a new comprobante; when overwriting, they are
                    // recomputed from the existing row before its header is replaced.
                    TextoControlTextoBA maxiTipo = TextoControlTextoBA.A;
                    bool mantienePosLocal = false;
                    bool mantienenNumLocal = false;
                    Dictionary<short, int> regenerados = new();

                    if (existente == null)
                    {
                        ComprobantesModel nuevo = new ComprobantesModel { Codigo = codigo };
                        // The entity is added before its fields are filled; as a tracked entity it
                        // is saved with the values VolcarCabecera sets.
                        db.Comprobantes.Add(nuevo);
                        VolcarCabecera(nuevo, dto.Cabecera, codigo);
                        // The header is saved first: the model declares no relationship, so one save would write
                        // AUTOASIENTO, COMPROXUNIDN and COMPROXTAL before COMPROBANTES and their foreign keys would refuse them.
                        await db.SaveChangesAsync(cancellationToken);
                    }
                    else
                    {
                        ComprobanteTipoDTO cab = dto.Cabecera;
                        // Captured before VolcarCabecera replaces the header, because the use-case
                        // move compares the old origin with the new one.
                        string tablaAnterior = TextoControl.limpio(existente.Tabla);

                        // True only when the incoming Maxipos is positive, not lower than the
                        // current one, and the cleaned origin table is unchanged; e.g. current 10,
                        // incoming 12 with the same table gives true, incoming 0 gives false.
                        mantienePosLocal = cab.Maxipos >= existente.Maxipos && cab.Maxipos > 0
                            && TextoControl.limpio(existente.Tabla) == TextoControl.limpio(cab.Tabla);
                        // True when the existing letter resolves to C, or when the incoming letter
                        // is anything other than exactly "C".
                        mantienenNumLocal = TextoControl.robusto(existente.Letra, 16, 1) == TextoControlTextoBA.C
                            || cab.Letra != "C";
                        maxiTipo = TextoControl.robusto(existente.Letra, 16, 1);

                        // Must run after the three values above are read, since it overwrites the
                        // fields they depend on.
                        VolcarCabecera(existente, cab, codigo);

                        // El Circom de la cabecera sigue al de los talonarios salvo que algún talonario lo difiera.
                        if (dto.Talonarios.Any() && dto.Talonarios.All(t => t.Circom == dto.Talonarios[0].Circom))
                        {
                            // Applied only when every package talonario agrees, e.g. three with
                            // Circom true give "S"; a mixed or empty list keeps the value
                            // VolcarCabecera wrote.
                            existente.Circom = dto.Talonarios[0].Circom ? "S" : "N";
                        }

                        // Runs before GuardarComprobantesAsync adds the links again, so the bulk
                        // delete only removes the rows that were already in the database.
                        regenerados = await RegenerarTalonariosAsync(db, codigo, dto.Talonarios, cancellationToken);
                        // Compares the origin captured before the header was replaced with the new
                        // one; when both give the same use-case code nothing changes.
                        await RenombrarUsecaseAsync(db, tablaAnterior, existente, cancellationToken);
                    }

                    await GuardarComprobantesAsync(db, codigo, dto, mantienePosLocal, mantienenNumLocal, maxiTipo,
                        regenerados, cancellationToken);

                    // This save writes the header changes and the new COMPROXUNIDN, AUTOASIENTO
                    // and COMPROXTAL rows; the commit follows only if it succeeds.
                    await db.SaveChangesAsync(cancellationToken);
                    await tx.CommitAsync(cancellationToken);

                    // The talonario and circuit counts in the message are the package's counts.
                    return new ComprobanteImportResultDTO
                    {
                        Success = true,
                        Sobrescrito = existente != null,
                        Mensaje = existente == null
                            ? $"Se creó el comprobante {codigo} con {dto.Talonarios.Count} talonario(s) y {dto.Circuitos.Count} circuito(s)."
                            : $"Se sobrescribió el comprobante {codigo} con {dto.Talonarios.Count} talonario(s) y {dto.Circuitos.Count} circuito(s)."
                    };
                }
                catch (Exception ex)
                {
                    // Rolls back, logs with the code and returns a generic error carrying the
                    // exception, so callers always get a result object.
                    await SafeRollbackAsync(tx, cancellationToken);
                    Serilog.Log.Error(ex, "Error al importar el comprobante {Codigo}.", codigo);
                    return new ComprobanteImportResultDTO { Success = false, Error = CreateGenericError($"No se pudo importar el comprobante {codigo}.", ex) };
                }
            });
        }
        finally
        {
            // Disposed only after the strategy has finished, including any replayed attempts.
            await db.DisposeAsync();
        }
    }

    private static ComprobanteOpResultDTO Fallo(ErrorModelDTO error) => new() { Success = false, Error = error };

    /// <summary>
    /// Rollback best-effort: un RollbackAsync que falle NO tapa la excepción
    /// original del catch; solo se registra como advertencia.
    /// </summary>
    private static async Task SafeRollbackAsync(IDbContextTransaction tx, CancellationToken cancellationToken)
    {
        // A failed rollback, including one cancelled by the token, is swallowed and logged as a
        // warning, so it never replaces the caller's own result or exception.
        try
        {
            await tx.RollbackAsync(cancellationToken);
        }
        catch (Exception rbEx)
        {
            MyLogger.logger.Warning(rbEx, "Rollback omitido: la transacción ya estaba cerrada.");
        }
    }

    /// <summary>
    /// Builds a 403 "Forbidden" error naming the action and the use-case code.
    /// </summary>
    private static ErrorModelDTO SinPermiso(string codigo, string accion)
        => CreateErrorModel($"Su usuario no tiene permiso para {accion} (caso de uso {codigo}).", 403, "Forbidden");

    /// <summary>
    /// Returns the message of the first rule that fails, or null; order matters, e.g. "AB" fails on
    /// length before its characters are examined.
    /// </summary>
    private static string? ValidarDatosCabecera(ComprobanteTipoDTO dto, string codigo)
    {
        if (codigo.Length != 3)
        {
            return "El código del comprobante debe tener exactamente 3 caracteres.";
        }

        // char.IsLetterOrDigit accepts any Unicode letter, so a code such as "ÑA1" also passes.
        if (!codigo.All(ch => char.IsLetterOrDigit(ch)))
        {
            return "El código del comprobante solo admite letras y números.";
        }

        if (string.IsNullOrWhiteSpace(dto.Descri))
        {
            return "La descripción es obligatoria.";
        }

        // The origin is compared case-insensitively against TablasValidas; a null Tabla is tested
        // as an empty string.
        if (!TablasValidas.Contains(dto.Tabla ?? "", StringComparer.OrdinalIgnoreCase))
        {
            return "El origen (tabla) del comprobante no es válido.";
        }

        // Each numeric option has a closed range; a value of 0 or 5 for any of these four is
        // rejected.
        if (dto.Libiva is < 1 or > 4)
        {
            return "El libro IVA debe ser 1 (ventas), 2 (compras), 3 (ninguno) o 4 (todos).";
        }

        if (dto.Detall is < 1 or > 4)
        {
            return "El valor de Detalle no es válido.";
        }

        if (dto.Aplica is < 1 or > 4)
        {
            return "El valor de Cómo aplica no es válido.";
        }

        if (dto.Forpag is < 1 or > 4)
        {
            return "El valor de Forma de pago no es válido.";
        }

        if (dto.Tipnum is < 1 or > 2)
        {
            return "El numerador debe ser 1 (a mano) o 2 (automático).";
        }

        // A null or empty letter is allowed, and only the first character is checked, so "C1"
        // passes.
        if (!string.IsNullOrEmpty(dto.Letra) && !char.IsLetter(dto.Letra[0]))
        {
            return "La letra por defecto debe ser una letra.";
        }

        return null;
    }

    /// <summary>Formulario de carga que corresponde al origen del comprobante.</summary>
    private static string FormularioPorTabla(string? tabla)
    {
        // Only the two listed origins get their own form; every other value, including null and
        // MOV_ARTICULOS, maps to frmVenCom.
        return (tabla ?? "").ToUpperInvariant() switch
        {
            "MOVNOCONTABLES" => "frmNoCon",
            "CANCELATORIOS" => "frmCobPag",
            _ => "frmVenCom"
        };
    }

    /// <summary>
    /// Cuando cambia el origen del comprobante, mueve su caso de uso al código
    /// que corresponde a la nueva tabla. Devuelve un aviso para el usuario, o
    /// null si no hubo cambio.
    /// </summary>
    private static async Task<string?> RenombrarUsecaseAsync(SabioDbContext.SabioDbContext db, string tablaAnterior, ComprobantesModel com, CancellationToken cancellationToken)
    {
        // Both codes use the same comprobante code, so they differ only when the origin table
        // changes the derived code.
        string viejo = UsecaseCodigoForTabla(tablaAnterior, com.Codigo);
        string nuevo = UsecaseCodigoForTabla(com.Tabla, com.Codigo);
        if (string.Equals(viejo, nuevo, StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        UsecaseModel? actual = await db.Usecase.AsNoTracking()
            .FirstOrDefaultAsync(u => u.Codigo == viejo, cancellationToken);
        // When there is nothing under the old code, the result of CreateIfMissingAsync is returned
        // instead of moving anything.
        if (actual == null)
        {
            return await CreateIfMissingAsync(com, db, cancellationToken);
        }

        bool yaExiste = await db.Usecase.AsNoTracking()
            .AnyAsync(u => u.Codigo == nuevo, cancellationToken);
        // If the target code already exists nothing is moved, and the old use case stays in place
        // alongside it.
        if (yaExiste)
        {
            return "Cambió el origen del comprobante pero ya existía el caso de uso " + nuevo + ": revise los accesos duplicados.";
        }

        // The copy takes the form that matches the new origin and is saved before the old row is
        // deleted, so both rows exist briefly within the caller's transaction.
        UsecaseModel copia = CloneUsecase(actual, nuevo);
        copia.Formul = FormularioPorTabla(com.Tabla);
        db.Usecase.Add(copia);
        await db.SaveChangesAsync(cancellationToken);

        // ExecuteDeleteAsync runs straight against the database and bypasses the change tracker.
        await db.Usecase.Where(u => u.Codigo == viejo).ExecuteDeleteAsync(cancellationToken);

        return $"Cambió el origen del comprobante: el acceso pasó de {viejo} a {nuevo}. Revise los permisos de los usuarios.";
    }

    /// <summary>Tabla de movimientos a consultar según el origen del comprobante.</summary>
    private static string TablaMovimientos(string? tabla)
    {
        // Unlike FormularioPorTabla, MOV_ARTICULOS has its own movement table; anything
        // unrecognised, including null, is read from MOVCONTABLES.
        return (tabla ?? "").ToUpperInvariant() switch
        {
            "MOVNOCONTABLES" => "MOVNOCONTABLES",
            "CANCELATORIOS" => "CANCELATORIOS",
            "MOV_ARTICULOS" => "MOV_ARTICULOS",
            _ => "MOVCONTABLES"
        };
    }

    private static async Task<int> ContarMovimientosAsync(SabioDbContext.SabioDbContext db, string? tabla, string codigo, CancellationToken cancellationToken)
    {
        return (await ResumirMovimientosAsync(db, tabla, codigo, cancellationToken)).Movimientos;
    }

    /// <summary>
    /// Cantidad de movimientos del comprobante y rango de fechas (primero y
    /// último) en la tabla que corresponde a su origen.
    /// </summary>
    private static async Task<(int Movimientos, DateTime? Desde, DateTime? Hasta)> ResumirMovimientosAsync(SabioDbContext.SabioDbContext db, string? tabla, string codigo, CancellationToken cancellationToken)
    {
        // Each branch runs the same summary over the DbSet for the resolved table, filtered by
        // Compro.
        switch (TablaMovimientos(tabla))
        {
            case "MOVNOCONTABLES":
                return await Resumir(db.Movnocontables.AsNoTracking().Where(m => m.Compro == codigo), m => m.Fecha);
            case "CANCELATORIOS":
                return await Resumir(db.Cancelatorios.AsNoTracking().Where(m => m.Compro == codigo), m => m.Fecha);
            case "MOV_ARTICULOS":
                return await Resumir(db.Mov_Articulos.AsNoTracking().Where(m => m.Compro == codigo), m => m.Fecha);
            default:
                return await Resumir(db.Movcontables.AsNoTracking().Where(m => m.Compro == codigo), m => m.Fecha);
        }

        async Task<(int, DateTime?, DateTime?)> Resumir<T>(IQueryable<T> consulta, Expression<Func<T, DateTime?>> fecha)
        {
            // The count runs first; with zero rows the method returns nulls without running Min
            // and Max, so it sends one query instead of three.
            int total = await consulta.CountAsync(cancellationToken);
            if (total == 0)
            {
                return (0, null, null);
            }

            DateTime? primero = await consulta.MinAsync(fecha, cancellationToken);
            DateTime? ultimo = await consulta.MaxAsync(fecha, cancellationToken);
            return (total, primero, ultimo);
        }
    }

    /// <summary>
    /// Tipo de CAE configurado por boca (parámetros GENCAEnnnn de la empresa),
    /// como "TEXTO1|TEXTO2" en mayúsculas.
    /// </summary>
    private static async Task<Dictionary<short, string>> CargarTiposCaePorBocaAsync(SabioDbContext.SabioDbContext db, IEnumerable<short> bocas, CancellationToken cancellationToken)
    {
        // Duplicate bocas are collapsed; an empty list returns an empty map without querying the
        // database.
        List<short> distintas = bocas.Distinct().ToList();
        var result = new Dictionary<short, string>();
        if (distintas.Count == 0)
        {
            return result;
        }

        // Uses the number of the first Empresas row; FirstAsync throws if the table is empty.
        short emp = await db.Empresas.Select(e => e.Numero).FirstAsync(cancellationToken);

        // Parameter keys are the boca padded to four digits, e.g. boca 7 becomes "GENCAE0007", and
        // map back to the boca.
        Dictionary<string, short> codigos = distintas.ToDictionary(b => $"GENCAE{b:0000}", b => b);
        List<string> claves = codigos.Keys.ToList();

        List<ParametrosModel> parametros = await db.Parametros.AsNoTracking()
            .Where(p => p.Empres == emp && claves.Contains(p.Codigo))
            .ToListAsync(cancellationToken);

        foreach (ParametrosModel p in parametros)
        {
            // Only parameters with both texts set are kept, e.g. "abc" and "def" give "ABC|DEF".
            if (p.Texto1 != null && p.Texto2 != null && codigos.TryGetValue(p.Codigo, out short boca))
            {
                result[boca] = (p.Texto1 + "|" + p.Texto2).ToUpperInvariant();
            }
        }

        return result;
    }

    #endregion

    #region LeerNumeradoresAsync

    public async Task<Dictionary<short, int>> LeerNumeradoresAsync(IEnumerable<short> numeros, CancellationToken cancellationToken = default)
    {
        string? alias = TryGetAliasFromJwt();
        if (string.IsNullOrEmpty(alias))
        {
            // Without an alias the caller receives an empty map rather than an error.
            return [];
        }

        SabioDbContext.SabioDbContext db = _sabioDbContextFactory.CreateDbContext(alias);
        try
        {
            return await LeerGenTalBatchAsync(db, numeros, cancellationToken);
        }
        finally
        {
            await db.DisposeAsync();
        }
    }

    #endregion

    /// <summary>
    /// Al sobrescribir, quita los vínculos COMPROXTAL actuales del comprobante (el paquete los trae
    /// de nuevo) y devuelve el numerador (GEN_TAL) de cada talonario desvinculado.
    /// </summary>
    private async Task<Dictionary<short, int>> RegenerarTalonariosAsync(SabioDbContext.SabioDbContext db, string codigo,
        List<ComprobanteExportTalonarioDTO> talonarios, CancellationToken cancellationToken)
    {
        // The linked talonario numbers are read first, then their numerators, and only then are
        // all links of the code bulk-deleted.
        List<short> actuales = await db.Comproxtal.Where(x => x.Compro == codigo).Select(x => x.Talona).ToListAsync(cancellationToken);
        Dictionary<short, int> numeradores = await LeerGenTalBatchAsync(db, actuales, cancellationToken);
        await db.Comproxtal.Where(x => x.Compro == codigo).ExecuteDeleteAsync(cancellationToken);
        return numeradores;
    }

    /// <summary>
    /// Graba lo que trae el paquete: los autoasientos por unidad (cabecera COMPROXUNIDN y renglones,
    /// como GrabarAutoasientosAsync) y los vínculos con los talonarios locales del mismo nombre.
    /// Los numeradores (GEN_TAL) no se tocan: un talonario que ya estaba vinculado
    /// (<paramref name="regenerados"/>) sigue con su número local.
    /// </summary>
    private static async Task GuardarComprobantesAsync(SabioDbContext.SabioDbContext db, string codigo, ComprobanteExportDTO dto,
        bool mantienePosLocal, bool mantienenNumLocal, TextoControlTextoBA maxiTipo, Dictionary<short, int> regenerados,
        CancellationToken cancellationToken)
    {
        // Existing autoasiento lines are bulk-deleted in the database, but COMPROXUNIDN headers
        // are kept and only missing ones are added, so an existing header keeps its own Pregun,
        // Conta and Ultnro.
        await db.Autoasiento.Where(a => a.Compro == codigo).ExecuteDeleteAsync(cancellationToken);
        foreach (AutoasientoSaveDTO grupo in dto.Autoasientos)
        {
            ComproxunidnModel? cab = await db.Comproxunidn.FirstOrDefaultAsync(c => c.Compro == codigo && c.Unineg == grupo.Unineg, cancellationToken);
            if (cab == null)
            {
                db.Comproxunidn.Add(new ComproxunidnModel { Compro = codigo, Unineg = grupo.Unineg, Pregun = grupo.Preguntar, Conta = grupo.Contabilid, Ultnro = grupo.Ultnum });
            }
            // Debe and Haber are forced to "0" when the line has no account; zero link values are
            // stored as null, and Referencia is kept only when Cenilla is present.
            db.Autoasiento.AddRange(grupo.Items.Select(i => new AutoasientoModel
            {
                Compro = codigo,
                Tipo = i.Tipo,
                Codimp = i.Codimp,
                Orden = i.Orden,
                Unineg = grupo.Unineg,
                Cuenta = i.Cuenta,
                Debe = string.IsNullOrEmpty(i.Cuenta) ? "0" : Comun.BuleenoCer(i.Debe ?? false),
                Haber = string.IsNullOrEmpty(i.Cuenta) ? "0" : Comun.BuleenoCer(i.Haber ?? false),
                Vinculad = i.Vinculado,
                Indice_Vin = i.IndiceVinc == 0 ? null : i.IndiceVinc,
                Nrovinc = i.NroVinculado == 0 ? null : i.NroVinculado,
                Cencos = i.Cencos,
                Nrorelig = i.NroRelIgual == 0 ? null : i.NroRelIgual,
                Dparc = string.IsNullOrEmpty(i.OtrasDependencias) ? null : i.OtrasDependencias,
                Reemplaz = i.Reemplazar,
                Disparad = i.Disparador,
                Unidadreemp = i.Unidadreemped,
                Cenilla = i.Cenilla,
                Referencia = string.IsNullOrEmpty(i.Cenilla) ? null : i.Referencia
            }));
        }

        // Los números de talonario cambian de una empresa a otra: se vinculan por nombre.
        List<string> nombres = dto.Talonarios.Select(t => t.Nombre).ToList();
        // When several local talonarios share a name, the lowest number wins, e.g. two named
        // "FACTURA A" numbered 4 and 9 resolve to 4.
        Dictionary<string, short> locales = (await db.Talonarios.AsNoTracking().Where(t => nombres.Contains(t.Nombre))
            .Select(t => new { t.Nombre, t.Numero }).ToListAsync(cancellationToken))
            .GroupBy(t => t.Nombre).ToDictionary(g => g.Key, g => g.Min(t => t.Numero));
        foreach (ComprobanteExportTalonarioDTO t in dto.Talonarios)
        {
            // Package talonarios with no local match by name are skipped; the Local check stops
            // two entries that resolve to the same local number from adding the link twice.
            if (locales.TryGetValue(t.Nombre, out short numero) && !db.Comproxtal.Local.Any(x => x.Compro == codigo && x.Talona == numero))
            {
                db.Comproxtal.Add(new ComproxtalModel { Compro = codigo, Talona = numero, Letra = t.Letra, FormatoFiscal = t.Formatofiscal, Cohabilitada = t.Cohabilitada });
            }
        }
    }
}

