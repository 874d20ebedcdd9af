/*
 * Private helpers for the CRM opportunity service. They read the lookup tables into a Catalogos
 * record and validate and normalize incoming values: state, reason, free text and the current
 * user. They also enforce permissions and join separate date and time columns. MotivoAsync may
 * seed a default reason row when the reasons table is empty, serialized by a lock keyed by alias.
 * EsDeCierreAsync combines LeerCatalogosAsync with the planner configuration to classify one
 * state. Invalid input is reported as InvalidOperationException and a missing permission as
 * UnauthorizedAccessException.
 */
namespace SabioAPI.Services.CRM;

using System.Data;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces.CRM;
using QuataTia.DTOs.CRM;

/// <summary>
/// CRM — Oportunidades comerciales.
/// </summary>
public partial class CrmComercialService : ServiceErrorBase, ICrmComercialService {
    /// <summary>
    /// A positive reason is returned without checking the table. Otherwise reason 1 is preferred if
    /// it exists, or else the lowest existing number, so only an empty table reaches the lock.
    /// </summary>
    private static async Task<int> MotivoAsync(SabioDbContext.SabioDbContext db, string alias, int motivo,
        CancellationToken ct) {
        if (motivo > 0) {
            return motivo;
        }

        var existentes = await db.Motivos.AsNoTracking().Select(m => m.Numero).ToListAsync(ct);
        if (existentes.Count > 0) {
            return existentes.Contains(1) ? 1 : existentes.Min();
        }

        // The table is read again inside the lock because another request may have inserted the
        // default row between the first read and taking the lock.
        using var candado = await CrmNumeracionCandado.TomarAsync(alias, ct);

        var ocupados = await db.Motivos.AsNoTracking()
            .Select(m => (int?)m.Numero).MinAsync(ct);
        if (ocupados is int libre) {
            return libre;
        }

        var estrategia = db.Database.CreateExecutionStrategy();
        await estrategia.ExecuteAsync(async () => {
            // Clearing the tracker before and after keeps pending entities from being saved
            // together with the seed row and leaves no tracked copy. The retry strategy may run
            // this block more than once.
            db.ChangeTracker.Clear();
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            db.Motivos.Add(new SabioDbContext.MotivosModel { Numero = 1, Nombre = "General" });
            await db.SaveChangesAsync(ct);
            await tx.CommitAsync(ct);
            db.ChangeTracker.Clear();
        });
        return 1;
    }

    private async Task<bool> EsDeCierreAsync(SabioDbContext.SabioDbContext db, string alias, short estado,
        CancellationToken ct) {
        // Resolves stages for this one state only and returns true only when the first resolved
        // stage has Momento 2. If no stage resolves, the result is false.
        var catalogos = await LeerCatalogosAsync(db, ct);
        var etapas = QuataTia.DTOs.CRM.CrmEtapas.Resolver(
            catalogos.Tipos,
            catalogos.Estados.Where(e => e.Key == estado)
                .Select(e => new CrmOpcionDTO { Numero = e.Key, Nombre = e.Value }),
            CrmPlannerConfigStore.Leer(_dbFactory, alias).Etapas, null);
        return etapas.FirstOrDefault()?.Momento == 2;
    }

    // ========================================================================
    // Catalogos (combos del listado): tipos de registro + estados + responsables + motivos.
    // ========================================================================
    private static async Task<Catalogos> LeerCatalogosAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        // TIPO_RELACIONES (Numero, Nombre, Cappro, Capsol, Capres, Tipcue)
        var rt = await db.Tipo_Relaciones.AsNoTracking()
            .OrderBy(t => t.Ordtab).ThenBy(t => t.Numero)
            .Select(t => new { t.Numero, t.Nombre, t.Cappro, t.Capsol, t.Capres, t.Tipcue }).ToListAsync(ct);

        // ESTADOS_RELACIONES (Numero, Nombre).
        var re = await db.Estados_Relaciones.AsNoTracking().OrderBy(e => e.Numero)
            .Select(e => new { e.Numero, e.Nombre }).ToListAsync(ct);

        // RESPONSABLES_RELACIONES (Numero, Nombre, Deshab).
        var rr = await db.Responsables_Relaciones.AsNoTracking()
            .Select(r => new { r.Numero, r.Nombre, r.Deshab }).ToListAsync(ct);

        // MOTIVOS (Numero, Nombre).
        var rm = await db.Motivos.AsNoTracking().OrderBy(m => m.Numero)
            .Select(m => new { m.Numero, m.Nombre }).ToListAsync(ct);

        // Blank names fall back to generated labels, so an estado 4 with an empty Nombre becomes
        // "Estado 4". ToDictionary throws if a table holds duplicate numbers. The responsible's
        // flag is true only when Deshab has a value above zero.
        return new Catalogos(
            rt.Select(t => new CrmComercialTipoDTO
            {
                Numero = t.Numero,
                Nombre = Nombre(t.Nombre, $"Tipo {t.Numero}"),
                RotuloProblema = Nombre(t.Cappro, "Problema"),
                RotuloSolucion = Nombre(t.Capsol, "Solución"),
                RotuloResultado = Nombre(t.Capres, "Realizada"),
                TipoCuenta = t.Tipcue.HasValue ? (int?)t.Tipcue.Value : null
            }).ToList(),
            re.ToDictionary(e => (int)e.Numero, e => Nombre(e.Nombre, $"Estado {e.Numero}")),
            rr.ToDictionary(r => (int)r.Numero, r => (n: Nombre(r.Nombre, $"Responsable {r.Numero}"), deshabilitado: r.Deshab != null && r.Deshab.Value > 0)),
            rm.ToDictionary(m => (int)m.Numero, m => Nombre(m.Nombre, $"Motivo {m.Numero}")));
    }

    private static async Task<short> ValidarEstadoAsync(SabioDbContext.SabioDbContext db, int estado,
        CancellationToken ct) {
        // The range is checked first, then the value is cast to short and must exist in
        // Estados_Relaciones.
        if (estado <= 0 || estado > SinResponsable) {
            throw new InvalidOperationException("Elegí el estado.");
        }

        short numero = (short)estado;
        if (!await db.Estados_Relaciones.AsNoTracking()
            .AnyAsync(e => e.Numero == numero, ct)) {
            throw new InvalidOperationException($"No existe el estado {estado}.");
        }

        return numero;
    }

    private async Task ExigirPermisoAsync(string alias, string permiso, string accion) {
        if (!await _sistemaConfig.TienePermisoAsync(alias, permiso)) {
            throw new UnauthorizedAccessException($"No tenés permiso para {accion} ({permiso}).");
        }
    }

    /// <summary>
    /// Reads the UserId claim and throws when it is missing, non-numeric, zero, negative or outside
    /// short range.
    /// </summary>
    private short UsuarioLogueado() {
        var valor = _http.HttpContext?.User.FindFirst("UserId")?.Value;
        if (short.TryParse(valor, out short numero) && numero > 0) {
            return numero;
        }

        throw new InvalidOperationException("No se pudo identificar al usuario que carga la oportunidad.");
    }

    private static string? Texto(string? texto) {
        // Sanitizes and trims the text, maps empty to null and cuts it to LargoTexto characters,
        // so "  abc  " becomes "abc".
        string limpio = FirebirdIso88591Text.Sanear(texto).Trim();
        if (limpio.Length == 0) {
            return null;
        }

        return limpio.Length <= LargoTexto ? limpio : limpio[..LargoTexto];
    }

    private static string Nombre(string? nombre, string siVacio) {
        return string.IsNullOrWhiteSpace(nombre) ? siVacio : nombre.Trim();
    }

    /// <summary>
    /// Keeps whole seconds of the time of day and drops milliseconds.
    /// </summary>
    private static TimeSpan Hora(DateTime fecha) {
        return new TimeSpan(fecha.Hour, fecha.Minute, fecha.Second);
    }

    private static DateTime? Combinar(DateTime? fecha, TimeSpan? hora) {
        // A null date gives null, and a null time means midnight.
        return fecha?.Date + (hora ?? TimeSpan.Zero);
    }

    private static bool EstaVencida(DateTime? fecven, TimeSpan? horven,
        DateTime? fecrea, DateTime ahora) {
        // Items with Fecrea set or without a due date never count as overdue. With no due hour,
        // 23:59:59 is used, so an item becomes overdue only after its due day ends.
        if (fecrea is not null || fecven is null) {
            return false;
        }
        return Combinar(fecven, horven ?? new TimeSpan(23, 59, 59)) < ahora;
    }

    /// <summary>
    /// Holds the lookup data built by LeerCatalogosAsync. Tipos keeps table order, by Ordtab and
    /// then Numero.
    /// </summary>
    private sealed record Catalogos(List<CrmComercialTipoDTO> Tipos,
        Dictionary<int, string> Estados, Dictionary<int, (string Nombre, bool Sistema)> Responsables,
        Dictionary<int, string> Motivos);

    private sealed record DatosValidos(short Tipo, short Estado, short Responsable, short Motivo,
        string? Problema, string? Solucion);

    /// <summary>
    /// Flat row shape in which each date and its time of day are held in separate properties, which
    /// Combinar joins into one value.
    /// </summary>
    private sealed class Fila {
        public int Numero { get; init; }
        public short? Tipo { get; init; }
        public int? Cuenta { get; init; }
        public string CuentaNombre { get; init; }
        public short? Estado { get; init; }
        public short? Responsable { get; init; }
        public short? Motivo { get; init; }
        public short? Usuario { get; init; }
        public DateTime? Fecalt { get; init; }
        public TimeSpan? Horalt { get; init; }
        public DateTime? Fecven { get; init; }
        public TimeSpan? Horven { get; init; }
        public DateTime? Fecrea { get; init; }
        public TimeSpan? Horrea { get; init; }
        public string? Problema { get; init; }
        public string? Solucion { get; init; }
        public short? Pago { get; init; }
    }
}
