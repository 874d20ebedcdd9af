/*
 * Manages sellers in the database of the signed-in user's company. Each public method reads the
 * company alias from the "Alias" claim, opens a database context for that alias and disposes it
 * when the method ends. After each successful write, it records an audit entry through the
 * use-case log, using the same context. Reads and deletion turn errors into an empty list, null or
 * false, while creation and update log the error and rethrow it. New sellers get the highest
 * existing number plus one and a permission taken from PlantillaWebAsync, and deletion only sets
 * Deshab.
 */
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs;
using SabioDbContext;

namespace SabioAPI.Services;

public class VendedoresService : IVendedoresService
{
    /// <summary>
    /// Used to read two claims of the current request: "Alias" to choose the company database, and
    /// "UserId" for the audit entry.
    /// </summary>
    private readonly IHttpContextAccessor _contextAccessor;
    /// <summary>
    /// Called once per operation with the alias, so no context is shared between calls.
    /// </summary>
    private readonly ISabioDbContextFactory _sabioDbContextFactory;
    private readonly IUseCaseEventLogService _useCaseEventLog;

    /// <summary>Caso de uso base de dominio.</summary>
    private const string UseCaseVendedores = "ABMVENDED";

    public VendedoresService(
        IHttpContextAccessor httpContextAccessor, 
        ISabioDbContextFactory sabioDbContextFactory,
        IUseCaseEventLogService useCaseEventLogService)
    {
        _contextAccessor = httpContextAccessor;
        _sabioDbContextFactory = sabioDbContextFactory;
        _useCaseEventLog = useCaseEventLogService;
    }

    /// <summary>
    /// Deja constancia del cambio sobre un vendedor, identificando el usuario autenticado.
    /// Nunca debe impedir la operación principal.
    /// </summary>
    private async Task AuditarAsync(SabioDbContext.SabioDbContext db, string obsolmedorn, int numero, string nombre)
    {
        // Runs after SaveChangesAsync has already committed, so an audit failure is only logged as
        // a warning and never undoes or fails the change.
        try
        {
            var userIdClaim = _contextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "UserId")?.Value;
            // If the claim is missing, is not numeric or is outside the short range (e.g.
            // "40000"), TryParse leaves idUsuario at 0 and the entry is still written with user 0.
            short.TryParse(userIdClaim, out var idUsuario);

            await _useCaseEventLog.AppendLogWithUseCaseCodeAsync(
                db,
                idUsuario,
                UseCaseVendedores,
                obsolmedorn,
                numero,
                nombre);
        }
        catch (Exception ex)
        {
            // No se audita, pero la operación ya se realizó: solo se registra el fallo del logueo.
            MyLogger.logger.Warning(ex, "No se pudo auditar el cambio de vendedor {Numero}", numero);
        }
    }

    /// <summary>
    /// Obtiene el alias de la empresa del usuario autenticado.
    /// </summary>
    private string ObtenerAlias()
    {
        // The alias is lower-cased, so a claim of "ABC" and one of "abc" select the same context.
        var alias = _contextAccessor.HttpContext?.User?.Claims
            .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLower();

        // The exception is caught by the calling method. ObtenerTodosAsync, ObtenerPorIdAsync and
        // EliminarAsync turn it into an empty list, null or false, while CrearAsync and
        // ActualizarAsync log it and rethrow it.
        if (string.IsNullOrEmpty(alias))
        {
            MyLogger.logger.Error("No se pudo identificar la empresa en VendedoresService");
            throw new InvalidOperationException("No se pudo identificar la empresa");
        }

        return alias;
    }

    /// <summary>
    /// Obtiene todos los vendedores.
    /// </summary>
    public async Task<List<VendedorDto>> ObtenerTodosAsync()
    {
        try
        {
            var alias = ObtenerAlias();
            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            
            var total = await db.Vendedores.CountAsync();
            
            // Results are sorted by Nombre. The "!" operators only silence nullability warnings,
            // so a null column still reaches the DTO as null.
            var vendedores = await db.Vendedores
                .OrderBy(v => v.Nombre)
                .Select(v => new VendedorDto
                {
                    Numero = v.Numero,
                    Nombre = v.Nombre!,
                    Deshab = v.Deshab,
                    Formu1 = v.Formu1!,
                    Formu2 = v.Formu2!,
                    Factor = v.Factor,
                    Usuari = v.Usuari,
                    Catego = v.Catego!,
                    Fecing = v.Fecing,
                    Tarea = v.Tarea!
                })
                .ToListAsync();
            
            return vendedores;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error al obtener vendedores. Detalles: {Message}", ex.Message);
            // A missing alias, a database error and an empty table all give an empty list, so the
            // caller cannot tell them apart.
            return new List<VendedorDto>();
        }
    }
    
    /// <summary>
    /// Obtiene un vendedor por su número.
    /// </summary>
    public async Task<VendedorDto?> ObtenerPorIdAsync(short numero)
    {
        try
        {
            var alias = ObtenerAlias();
            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            
            // Returns null both when no row has that number and, through the catch below, when the
            // query fails.
            var vendedor = await db.Vendedores
                .Where(v => v.Numero == numero)
                .Select(v => new VendedorDto
                {
                    Numero = v.Numero,
                    Nombre = v.Nombre!,
                    Deshab = v.Deshab,
                    Formu1 = v.Formu1!,
                    Formu2 = v.Formu2!,
                    Factor = v.Factor,
                    Usuari = v.Usuari,
                    Catego = v.Catego!,
                    Fecing = v.Fecing,
                    Tarea = v.Tarea!
                })
                .FirstOrDefaultAsync();
            
            return vendedor;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error al obtener vendedor {Numero}", numero);
            return null;
        }
    }
    
    /// <summary>
    /// Crea un nuevo vendedor. El número se calcula automáticamente a partir del máximo existente.
    /// </summary>
    public async Task<VendedorDto?> CrearAsync(CrearVendedorDto dto)
    {
        try
        {
            var alias = ObtenerAlias();
            using var db = _sabioDbContextFactory.CreateDbContext(alias);

            // The cast to short? makes MaxAsync return null on an empty table instead of throwing,
            // so the first seller gets number 1. A maximum of 17 gives 18. Because maximo + 1 is
            // an int cast back to short, a maximum of 32767 would wrap to -32768 in the default
            // unchecked context.
            var maximo = await db.Vendedores.MaxAsync(v => (short?)v.Numero) ?? 0;

            var vendedor = new VendedoresModel
            {
                Numero = (short)(maximo + 1),
                Nombre = dto.Nombre,
                Deshab = dto.Deshab ?? false,
                Formu1 = dto.Formu1 ?? string.Empty,
                Formu2 = dto.Formu2 ?? string.Empty,
                Factor = dto.Factor,
                Usuari = dto.Usuari,
                Catego = dto.Catego ?? string.Empty,
                Fecing = dto.Fecing ?? DateTime.Now,
                Tarea = dto.Tarea ?? string.Empty,

                Permiso = await PlantillaWebAsync(db),

                // Campos no expuestos en la UI: se cargan vacíos.
                Produc = string.Empty,
                Zona = string.Empty,
                Mail = string.Empty,
                Passwd = string.Empty
            };

            // The entity is saved before auditing, so the log records only creations that were
            // committed.
            db.Vendedores.Add(vendedor);
            await db.SaveChangesAsync();

            await AuditarAsync(db, $"Alta de vendedor {vendedor.Nombre}", vendedor.Numero, vendedor.Nombre);

            // Built from the entity in memory rather than read again from the database.
            return new VendedorDto
            {
                Numero = vendedor.Numero,
                Nombre = vendedor.Nombre!,
                Deshab = vendedor.Deshab,
                Formu1 = vendedor.Formu1!,
                Formu2 = vendedor.Formu2!,
                Factor = vendedor.Factor,
                Usuari = vendedor.Usuari,
                Catego = vendedor.Catego!,
                Fecing = vendedor.Fecing,
                Tarea = vendedor.Tarea!
            };
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error al crear vendedor");
            throw;
        }
    }
    
    /// <summary>
    /// Actualiza un vendedor existente. No afecta los datos de acceso ni el permiso (solo se asignan en el alta).
    /// </summary>
    public async Task<VendedorDto?> ActualizarAsync(ActualizarVendedorDto dto)
    {
        try
        {
            var alias = ObtenerAlias();
            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            
            // FindAsync looks the row up by primary key and may return an entity the context is
            // already tracking without querying.
            var vendedor = await db.Vendedores.FindAsync(dto.Numero);
            
            if (vendedor == null)
            {
                MyLogger.logger.Warning("Vendedor no encontrado para actualizar: {Numero}", dto.Numero);
                return null;
            }
            
            // Each of these nine fields is overwritten with whatever the DTO carries. Permiso,
            // Produc, Zona, Mail and Passwd are left as they were.
            vendedor.Nombre = dto.Nombre;
            vendedor.Deshab = dto.Deshab;
            vendedor.Formu1 = dto.Formu1;
            vendedor.Formu2 = dto.Formu2;
            vendedor.Factor = dto.Factor;
            vendedor.Usuari = dto.Usuari;
            vendedor.Catego = dto.Catego;
            vendedor.Fecing = dto.Fecing;
            vendedor.Tarea = dto.Tarea;

            await db.SaveChangesAsync();

            await AuditarAsync(db, $"Modificación del vendedor {vendedor.Nombre}", vendedor.Numero, vendedor.Nombre);

            return new VendedorDto
            {
                Numero = vendedor.Numero,
                Nombre = vendedor.Nombre!,
                Deshab = vendedor.Deshab,
                Formu1 = vendedor.Formu1!,
                Formu2 = vendedor.Formu2!,
                Factor = vendedor.Factor,
                Usuari = vendedor.Usuari,
                Catego = vendedor.Catego!,
                Fecing = vendedor.Fecing,
                Tarea = vendedor.Tarea!
            };
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error al actualizar vendedor {Numero}", dto.Numero);
            throw;
        }
    }
    
    /// <summary>
    /// Elimina (deshabilita) un vendedor.
    /// </summary>
    public async Task<bool> EliminarAsync(short numero)
    {
        try
        {
            var alias = ObtenerAlias();
            using var db = _sabioDbContextFactory.CreateDbContext(alias);
            
            var vendedor = await db.Vendedores.FindAsync(numero);
            
            if (vendedor == null)
            {
                MyLogger.logger.Warning("Vendedor no encontrado para eliminar: {Numero}", numero);
                return false;
            }
            
            // The row stays in the table marked as disabled, so ObtenerTodosAsync and
            // ObtenerPorIdAsync still return it with Deshab set to true.
            vendedor.Deshab = true;
            await db.SaveChangesAsync();

            // Audited only after the save succeeds. A failure in the save jumps to the catch and
            // leaves no audit entry.
            await AuditarAsync(db, $"Baja (deshabilitación) del vendedor {vendedor.Nombre}", vendedor.Numero, vendedor.Nombre);

            return true;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "Error al eliminar vendedor {Numero}", numero);
            // false covers both a seller that was not found and a failed operation.
            return false;
        }
    }

    /// <summary>
    /// Permiso que recibe cada vendedor nuevo: el de un vendedor existente si ese permiso corresponde a un
    /// usuario; si no, el del usuario <c>vendeweb</c>; si tampoco existe, 0.
    /// </summary>
    private static async Task<short> PlantillaWebAsync(SabioDbContext.SabioDbContext db)
    {
        // Takes the first seller whose Permiso is not 0. With no OrderBy, which row that is
        // depends on the order in which the database returns rows.
        var heredado = await db.Vendedores.AsNoTracking()
            .Where(v => v.Permiso != 0)
            .Select(v => (short?)v.Permiso)
            .FirstOrDefaultAsync();

        if (heredado.HasValue)
        {
            // The inherited value is kept only if a user with that Numero exists. Otherwise the
            // code falls through to the lookup of the "vendeweb" user.
            var heredadoEnUsuario = await db.Usuarios.AsNoTracking()
                .AnyAsync(u => u.Numero == heredado.Value);

            if (heredadoEnUsuario)
            {
                return heredado.Value;
            }
        }

        // All users are loaded into memory so that the login can be trimmed and compared without
        // regard to case, e.g. " VendeWeb " matches.
        var usuarios = await db.Usuarios.AsNoTracking()
            .Select(u => new { u.Numero, u.Login })
            .ToListAsync();

        var vendeweb = usuarios.FirstOrDefault(u =>
            string.Equals((u.Login ?? "").Trim(), "vendeweb", StringComparison.OrdinalIgnoreCase));

        // 0 is returned when no seller permission is usable and no user has the login "vendeweb".
        return vendeweb != null ? vendeweb.Numero : (short)0;
    }
}
