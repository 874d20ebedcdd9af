/*
 * Lists, creates, modifies and deletes cash registers (cajas) in a company database that is opened
 * by its alias. Each write reads the lowercased alias claim and checks a permission code through
 * the config service. It then validates the name and resolves the business unit, and runs its
 * changes in an explicit transaction inside EF Core's execution strategy. Create and modify share
 * one context with AsegurarPermisoAsync and VincularCuentaAsync, which stage or save rows before
 * the caller's final save and commit. The permissions cache is invalidated only after commit.
 * Failures come back as CajaOpResultDTO.Falla results, and helper warnings are joined into the Ok
 * result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading;
using System.Threading.Tasks;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Configuration;
using SabioDbContext;

namespace SabioAPI.Services;

/// <summary>
/// Servicio del ABM de cajas de la configuración.
///
/// EL ALIAS. La empresa sale del claim `Alias` del usuario y se
/// usa en minúsculas para abrir la base.
///
/// NÚMERO AUTOMÁTICO. El operador no elige el número: es el
/// siguiente al más alto de la empresa.
///
/// EL PERMISO. Cada caja tiene su permiso `CAJA_NNNNN`. Se clona
/// la ubicación de una caja que ya existe o, si no hay ninguna, se
/// crea el permiso OCULTO, y el administrador se lo da desde Acceso.
///
/// LA CUENTA CONTABLE. Tiene que estar en el plan de cuentas de la
/// MISMA empresa. Si la cuenta no resuelve, no se inventa un
/// vínculo vacío: se avisa y se lo deja al administrador.
/// </summary>
public sealed class CajasAdminService : ServiceErrorBase, ICajasAdminService
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly ISistemaConfigService _sistemaConfigService;

    /// <summary>
    /// Permission codes checked per write operation through TienePermisoAsync; ListarAsync checks
    /// none of them.
    /// </summary>
    private const string PermisoAlta = "ALTACAJAS";
    private const string PermisoModificar = "MODICAJAS";
    private const string PermisoEliminar = "ELIMCAJAS";
    /// <summary>
    /// Upper bound enforced by ValidarNombre on the trimmed name.
    /// </summary>
    private const int LargoNombre = 40;

    public CajasAdminService(
        IHttpContextAccessor httpContextAccessor,
        ISabioDbContextFactory sabioDbContextFactory,
        ISistemaConfigService sistemaConfigService)
    {
        _httpContextAccessor = httpContextAccessor;
        _sabioDbContextFactory = sabioDbContextFactory;
        _sistemaConfigService = sistemaConfigService;
    }

    /// <summary>
    /// Returns null when there is no HTTP context, no user or no "Alias" claim; if several such
    /// claims exist, the first one wins.
    /// </summary>
    private string? Alias()
        => _httpContextAccessor.HttpContext?.User?
            .Claims.FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();

    /// <summary>
    /// Zero-pads to five digits, so caja 7 gives "CAJA_00007"; ListarAsync, EliminarAsync and
    /// AsegurarPermisoAsync all depend on this exact format.
    /// </summary>
    private static string CodigoPermiso(short numero) => $"CAJA_{numero:00000}";

    /// <summary>
    /// Takes the alias as a parameter rather than from the claim, and builds each row from tables
    /// loaded once and matched in memory.
    /// </summary>
    public async Task<List<CajaListDTO>> ListarAsync(string alias,
        CancellationToken cancellationToken = default)
    {
        // A blank alias returns an empty list without opening any database.
        if (string.IsNullOrWhiteSpace(alias)) return new List<CajaListDTO>();
        await using var db = _sabioDbContextFactory.CreateDbContext(alias);
        var cajas = await db.Cajas.AsNoTracking().OrderBy(c => c.Numero).ToListAsync(cancellationToken);
        if (cajas.Count == 0) return new List<CajaListDTO>();

        // All account links and unit names are loaded in full, so each caja is matched in memory
        // instead of by a query per row.
        var cuentas = await db.Ctacaja.AsNoTracking().ToListAsync(cancellationToken);
        var unidades = await db.Unidadnegocio.AsNoTracking()
            .ToDictionaryAsync(u => u.Numero, u => (u.Nombre ?? string.Empty).Trim(), cancellationToken);
        // Movements are grouped by Nrocaj into a count and the latest Fecape; a caja with no
        // movements ends up with Turnos 0 and a null UltimoTurno.
        var turnos = await db.Movcajas.AsNoTracking().GroupBy(m => m.Nrocaj)
            .Select(g => new { Caja = g.Key, Cuantos = g.Count(), Ultimo = g.Max(x => x.Fecape) })
            .ToListAsync(cancellationToken);
        // Codes are trimmed and put in a case-insensitive set, so a padded " caja_00007 " still
        // matches CodigoPermiso(7).
        var permisos = (await db.Usecase.AsNoTracking().Where(u => u.Codigo.StartsWith("CAJA_"))
            .Select(u => u.Codigo).ToListAsync(cancellationToken))
            .Select(c => (c ?? string.Empty).Trim())
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        return cajas.Select(c =>
        {
            var turno = turnos.FirstOrDefault(x => x.Caja == c.Numero);
            // A unit missing from the dictionary leaves unidad null, and a blank name also becomes
            // null through the length pattern below.
            unidades.TryGetValue(c.Unineg, out var unidad);
            return new CajaListDTO
            {
                Numero = c.Numero,
                Nombre = (c.Nombre ?? string.Empty).Trim(),
                Unineg = c.Unineg,
                UninegNombre = unidad is { Length: > 0 } ? unidad : null,
                Cuentas = cuentas.Where(x => x.Caja == c.Numero)
                             .Select(x => (x.Ctacaj ?? string.Empty).Trim())
                             .Where(x => x.Length > 0)
                             .OrderBy(x => x, StringComparer.Ordinal)
                             .ToList(),
                Turnos = turno?.Cuantos ?? 0,
                UltimoTurno = turno?.Ultimo,
                TienePermiso = permisos.Contains(CodigoPermiso(c.Numero))
            };
        }).ToList();
    }

    public async Task<CajaOpResultDTO> CrearAsync(CajaSaveDTO dto, CancellationToken cancellationToken = default)
    {
        var alias = Alias();
        if (string.IsNullOrEmpty(alias))
            return CajaOpResultDTO.Falla("No se pudo identificar la empresa.");
        if (!await _sistemaConfigService.TienePermisoAsync(alias, PermisoAlta))
            return CajaOpResultDTO.Falla($"Falta el permiso {PermisoAlta} para dar de alta cajas.");

        var nombre = (dto.Nombre ?? string.Empty).Trim();
        var errorNombre = ValidarNombre(nombre);
        if (errorNombre is not null) return CajaOpResultDTO.Falla(errorNombre);

        await using var db = _sabioDbContextFactory.CreateDbContext(alias);
        // The uniqueness check uses the trimmed name and runs before the transaction starts.
        if (await db.Cajas.AnyAsync(c => c.Nombre == nombre, cancellationToken))
            return CajaOpResultDTO.Falla($"Ya hay una caja que se llama «{nombre}».");

        // la unidad por defecto sale del catálogo y no de un número
        // hardcodeado
        var unineg = await ResolverUnidadAsync(db, dto.Unineg, cancellationToken);
        // Null only when the base has no unit at all; a requested unit that does not exist falls
        // back to the lowest-numbered one instead of failing.
        if (unineg is null)
            return CajaOpResultDTO.Falla("Esta base no tiene ninguna unidad de negocio cargada.");

        // The transaction is opened inside the strategy's delegate so that a retry replays the
        // whole block, transaction included.
        var strategy = db.Database.CreateExecutionStrategy();
        return await strategy.ExecuteAsync(async () =>
        {
            await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
            try
            {
                // Casting to int? makes an empty table yield null, so the first caja gets 1.
                // Otherwise the next number is max + 1, so a max of 12 gives 13.
                var maximo = await db.Cajas.MaxAsync(c => (int?)c.Numero, cancellationToken);
                var numero = (short)((maximo ?? 0) + 1);
                // A max of 32767 becomes 32768, which wraps to -32768 when cast to short and is
                // rejected here; the undisposed transaction is never committed.
                if (numero <= 0)
                    return CajaOpResultDTO.Falla("No se pudo asignar número de caja.");

                db.Cajas.Add(new CajasModel { Numero = numero, Nombre = nombre, Unineg = unineg.Value });
                // The caja row is saved first, then the permission and account are added inside
                // the same transaction.
                await db.SaveChangesAsync(cancellationToken);

                // Both helpers return an optional warning; VincularCuentaAsync may already save
                // its deletions before the final save below.
                var avisoPermiso = await AsegurarPermisoAsync(db, numero, nombre, cancellationToken);
                var avisoCuenta = await VincularCuentaAsync(db, numero, dto.Cuenta, cancellationToken);
                await db.SaveChangesAsync(cancellationToken);
                await tx.CommitAsync(cancellationToken);
                // Runs after commit so that a reload of the cache sees the committed permission
                // row.
                await _sistemaConfigService.InvalidatePermisosCacheAsync(alias);
                return CajaOpResultDTO.Ok(numero, Juntar(avisoPermiso, avisoCuenta));
            }
            catch (Exception ex)
            {
                // Rollback errors are swallowed, so the reported message is the original
                // exception's.
                await SafeRollbackAsync(tx, cancellationToken);
                MyLogger.logger.Error(ex, "CrearAsync caja {Nombre}", nombre);
                return CajaOpResultDTO.Falla($"No se pudo crear la caja: {ex.Message}");
            }
        });
    }

    public async Task<CajaOpResultDTO> ModificarAsync(CajaSaveDTO dto, CancellationToken cancellationToken = default)
    {
        var alias = Alias();
        if (string.IsNullOrEmpty(alias))
            return CajaOpResultDTO.Falla("No se pudo identificar la empresa.");
        if (!await _sistemaConfigService.TienePermisoAsync(alias, PermisoModificar))
            return CajaOpResultDTO.Falla($"Falta el permiso {PermisoModificar} para modificar cajas.");

        var nombre = (dto.Nombre ?? string.Empty).Trim();
        var errorNombre = ValidarNombre(nombre);
        if (errorNombre is not null) return CajaOpResultDTO.Falla(errorNombre);

        await using var db = _sabioDbContextFactory.CreateDbContext(alias);
        // The caja is tracked, so the field changes made inside the transaction are written by the
        // SaveChangesAsync call there.
        var caja = await db.Cajas.FirstOrDefaultAsync(c => c.Numero == dto.Numero, cancellationToken);
        if (caja is null) return CajaOpResultDTO.Falla($"No existe la caja {dto.Numero}.");

        // Excluding its own number lets a caja keep its current name.
        if (await db.Cajas.AnyAsync(c => c.Nombre == nombre && c.Numero != dto.Numero, cancellationToken))
            return CajaOpResultDTO.Falla($"Ya hay otra caja que se llama «{nombre}».");

        // A Unineg of 0 or less keeps the current unit. If that unit or the requested one no
        // longer exists, the lowest-numbered unit is used.
        var unineg = await ResolverUnidadAsync(db, dto.Unineg > 0 ? dto.Unineg : caja.Unineg, cancellationToken);
        if (unineg is null)
            return CajaOpResultDTO.Falla("Esta base no tiene ninguna unidad de negocio cargada.");

        var strategy = db.Database.CreateExecutionStrategy();
        return await strategy.ExecuteAsync(async () =>
        {
            await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
            try
            {
                caja.Nombre = nombre;
                caja.Unineg = unineg.Value;

                // el display del permiso sigue a la caja: sin esto
                // el explorador sigue mostrando el nombre anterior
                var avisoPermiso = await AsegurarPermisoAsync(db, caja.Numero, nombre, cancellationToken);
                // An empty account in the DTO leaves existing links untouched and only warns when
                // the caja has none.
                var avisoCuenta = await VincularCuentaAsync(db, caja.Numero, dto.Cuenta, cancellationToken);
                await db.SaveChangesAsync(cancellationToken);
                await tx.CommitAsync(cancellationToken);
                await _sistemaConfigService.InvalidatePermisosCacheAsync(alias);
                return CajaOpResultDTO.Ok(caja.Numero, Juntar(avisoPermiso, avisoCuenta));
            }
            catch (Exception ex)
            {
                await SafeRollbackAsync(tx, cancellationToken);
                MyLogger.logger.Error(ex, "ModificarAsync caja {Numero}", dto.Numero);
                return CajaOpResultDTO.Falla($"No se pudo modificar la caja: {ex.Message}");
            }
        });
    }

    public async Task<CajaOpResultDTO> EliminarAsync(short numero, CancellationToken cancellationToken = default)
    {
        var alias = Alias();
        if (string.IsNullOrEmpty(alias))
            return CajaOpResultDTO.Falla("No se pudo identificar la empresa.");
        if (!await _sistemaConfigService.TienePermisoAsync(alias, PermisoEliminar))
            return CajaOpResultDTO.Falla($"Falta el permiso {PermisoEliminar} para eliminar cajas.");

        await using var db = _sabioDbContextFactory.CreateDbContext(alias);
        var caja = await db.Cajas.FirstOrDefaultAsync(c => c.Numero == numero, cancellationToken);
        if (caja is null) return CajaOpResultDTO.Falla($"No existe la caja {numero}.");

        // una caja con turnos no se borra: esos registros son
        // documentos emitidos
        var movimientos = await db.Movcajas.CountAsync(m => m.Nrocaj == numero, cancellationToken);
        // For example, a caja with 3 movement rows is refused with a message saying it had 3
        // turno(s).
        if (movimientos > 0)
            return CajaOpResultDTO.Falla(
                $"La caja {numero} ya tuvo {movimientos} turno(s) y no se puede borrar. " +
                "Si no se usa más, quitale el permiso a todos desde Acceso.");

        var strategy = db.Database.CreateExecutionStrategy();
        return await strategy.ExecuteAsync(async () =>
        {
            await using var tx = await db.Database.BeginTransactionAsync(cancellationToken);
            try
            {
                // Account links and the user and group grants of CAJA_NNNNN are deleted and saved
                // before the permission row and the caja itself. Everything commits or rolls back
                // together.
                db.Ctacaja.RemoveRange(
                    await db.Ctacaja.Where(x => x.Caja == numero).ToListAsync(cancellationToken));

                var codigo = CodigoPermiso(numero);
                db.Perusuarios.RemoveRange(
                    await db.Perusuarios.Where(p => p.Casous == codigo).ToListAsync(cancellationToken));
                db.Pergrupo.RemoveRange(
                    await db.Pergrupo.Where(p => p.Casous == codigo).ToListAsync(cancellationToken));
                await db.SaveChangesAsync(cancellationToken);

                // A missing permission row is not an error; the caja is still removed.
                var usecase = await db.Usecase.FirstOrDefaultAsync(u => u.Codigo == codigo, cancellationToken);
                if (usecase is not null) db.Usecase.Remove(usecase);

                db.Cajas.Remove(caja);
                await db.SaveChangesAsync(cancellationToken);
                await tx.CommitAsync(cancellationToken);
                await _sistemaConfigService.InvalidatePermisosCacheAsync(alias);
                return CajaOpResultDTO.Ok(numero, null);
            }
            catch (Exception ex)
            {
                await SafeRollbackAsync(tx, cancellationToken);
                MyLogger.logger.Error(ex, "EliminarAsync caja {Numero}", numero);
                return CajaOpResultDTO.Falla($"No se pudo eliminar la caja: {ex.Message}");
            }
        });
    }

    // ---- resolución e invariantes compartidos ----

    private static string? ValidarNombre(string nombre)
    {
        // A null return means the name is valid; an empty trimmed name is rejected.
        if (nombre.Length == 0)
            return "La caja necesita un nombre: es con lo que la elige el operador.";
        // For example, a 45-character name yields a message citing 40 and 45.
        if (nombre.Length > LargoNombre)
            return $"El nombre entra en {LargoNombre} caracteres y este tiene {nombre.Length}.";
        return null;
    }

    /// <summary>
    /// Devuelve la unidad pedida si existe en la base; si no, la de
    /// número más bajo. Null si la base no tiene ninguna unidad.
    /// </summary>
    private static async Task<short?> ResolverUnidadAsync(SabioDbContext.SabioDbContext db,
        short pedida, CancellationToken cancellationToken)
    {
        // A request of 0 or less skips the existence check. If the request is 5 and only units 2
        // and 7 exist, 2 is returned.
        if (pedida > 0 && await db.Unidadnegocio.AnyAsync(u => u.Numero == pedida, cancellationToken))
            return pedida;
        // Projecting to short? makes FirstOrDefaultAsync return null, not 0, when the table is
        // empty.
        return await db.Unidadnegocio.OrderBy(u => u.Numero).Select(u => (short?)u.Numero)
            .FirstOrDefaultAsync(cancellationToken);
    }

    /// <summary>
    /// Da de alta el permiso <c>CAJA_NNNNN</c> y lo deja en el lugar
    /// del árbol de permisos donde un administrador puede asignárselo.
    ///
    /// Si ya existe, sólo se actualiza el DISPLAY (descri/label). Con
    /// otras cajas presentes se clona la ubicación de la primera y el
    /// nombre cambia sólo el DISPLAY. Sin ninguna se crea OCULTO y se
    /// avisa.
    /// </summary>
    private static async Task<string?> AsegurarPermisoAsync(SabioDbContext.SabioDbContext db, short numero,
        string nombre, CancellationToken cancellationToken)
    {
        var codigo = CodigoPermiso(numero);

        // A permission that already exists keeps its tree location; only the display fields are
        // changed.
        var existente = await db.Usecase.FirstOrDefaultAsync(u => u.Codigo == codigo, cancellationToken);
        if (existente is not null)
        {
            // The entity is tracked, so the caller's SaveChangesAsync persists these changes.
            existente.Descri = nombre;
            existente.Label = nombre;
            return null;
        }

        // Zero padding makes string order match numeric order for positive numbers, so the
        // template is the lowest-numbered other caja's permission.
        var plantilla = await db.Usecase.AsNoTracking()
            .Where(u => u.Codigo.StartsWith("CAJA_") && u.Codigo != codigo)
            .OrderBy(u => u.Codigo).FirstOrDefaultAsync(cancellationToken);

        if (plantilla is null)
        {
            // Without a template, Nodo is the code itself and Rama is empty, so the permission
            // starts hidden and outside any branch.
            db.Usecase.Add(new UsecaseModel
            {
                Codigo = codigo, Descri = nombre, Label = nombre,
                Rama = "", Nodo = codigo, Esnodo = false, Bloque = false,
                Oculta = true
            });
            return $"Se creó el permiso {codigo} sin ubicación en el menú porque no hay otra " +
                   "caja de la que copiarla: asignásela desde Acceso.";
        }

        // Every location and behaviour field is copied from the template except the code and
        // display text, so a hidden template yields a hidden permission.
        db.Usecase.Add(new UsecaseModel
        {
            Codigo = codigo, Descri = nombre, Label = nombre,
            Rama = plantilla.Rama, Nodo = plantilla.Nodo, Esnodo = plantilla.Esnodo,
            Bloque = plantilla.Bloque, Formul = plantilla.Formul, Parame = plantilla.Parame,
            Image1 = plantilla.Image1, Image2 = plantilla.Image2,
            Oculta = plantilla.Oculta, Webmnu = plantilla.Webmnu, Weburl = plantilla.Weburl,
            Config = plantilla.Config
        });
        return null;
    }

    private static async Task<string?> VincularCuentaAsync(SabioDbContext.SabioDbContext db, short numero,
        string? cuenta, CancellationToken cancellationToken)
    {
        // With a blank account, existing links are left as they are; the warning only appears when
        // the caja has no link at all.
        var codigo = (cuenta ?? string.Empty).Trim();
        if (codigo.Length == 0)
        {
            var sinCuenta = await db.Ctacaja.AnyAsync(x => x.Caja == numero, cancellationToken);
            return sinCuenta ? null : $"La caja {numero} queda sin cuenta contable: no va a imputar hasta que se le asigne una.";
        }

        // The lookup runs on the same context, so the account must exist in the plan of the
        // company opened by the alias.
        bool existe = await db.Plancuentas.AnyAsync(p => p.Cuenta == codigo, cancellationToken);
        if (!existe)
            return $"La cuenta {codigo} no está en el plan de cuentas: la caja {numero} queda sin cuenta.";

        // An account that is already linked needs no change and produces no warning.
        if (await db.Ctacaja.AnyAsync(x => x.Caja == numero && x.Ctacaj == codigo, cancellationToken))
            return null;

        // la caja tiene UNA cuenta: las filas previas del mismo número
        // no se duplican ni se acumulan, el ABM las reemplaza
        db.Ctacaja.RemoveRange(await db.Ctacaja.Where(x => x.Caja == numero).ToListAsync(cancellationToken));
        // The deletions are saved before the new row is added; this is still inside the caller's
        // transaction, so a later failure undoes them.
        await db.SaveChangesAsync(cancellationToken);
        // The new link is only staged here and is written by the caller's final SaveChangesAsync.
        db.Ctacaja.Add(new CtacajaModel { Caja = numero, Ctacaj = codigo });
        return null;
    }

    /// <summary>
    /// Blank warnings are dropped and the rest are joined with spaces, so ("A", null) gives "A" and
    /// (null, null) gives null.
    /// </summary>
    private static string? Juntar(params string?[] avisos)
    {
        var utiles = avisos.Where(a => !string.IsNullOrWhiteSpace(a)).ToList();
        return utiles.Count == 0 ? null : string.Join(" ", utiles);
    }

    /// <summary>
    /// Any rollback exception is discarded, leaving the caller's catch block to report the failure
    /// that caused it.
    /// </summary>
    private static async Task SafeRollbackAsync(IDbContextTransaction tx, CancellationToken cancellationToken)
    {
        try { await tx.RollbackAsync(cancellationToken); } catch { }
    }
}
