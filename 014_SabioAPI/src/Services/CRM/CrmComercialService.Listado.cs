using System.Globalization;
using System.Text;
using Comunes;
using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.CRM;
using SabioDbContext;
using SabioAPI.Interfaces.CRM;

namespace SabioAPI.Services.CRM;

/// <summary>
/// Modelo comercial operando directamente sobre Mov_Relaciones.
/// </summary>
public partial class CrmComercialService : ServiceErrorBase, ICrmComercialService
{
    // Left join Mov_Relaciones ← Cuentas (Cuenta = Numint).
    private static IQueryable<Fila> Base(SabioDbContext.SabioDbContext db) =>
        from m in db.Mov_Relaciones.AsNoTracking()
        join c in db.Cuentas.AsNoTracking() on m.Cuenta equals c.Numint into cj
        from c in cj.DefaultIfEmpty()
        select new Fila
        {
            Numero = m.Numero,
            Tipo = m.Tiprel,
            Cuenta = m.Cuenta,
            CuentaNombre = c != null ? c.Nombre : null,
            Estado = m.Estado,
            Responsable = m.Respon,
            Motivo = m.Nummot,
            Usuario = m.Usuari,
            Fecalt = m.Fecalt,
            Horalt = m.Horalt,
            Fecven = m.Fecven,
            Horven = m.Horven,
            Fecrea = m.Fecrea,
            Horrea = m.Horrea,
            Problema = m.Despro,
            Solucion = m.Dessol,
            Pago = m.Pago
        };

    // ── Listado ────────────────────────────────────────────────────────────

    private static IQueryable<Fila> Filtrar(IQueryable<Fila> q, CrmOportunidadesFiltroDTO f)
    {
        // The "is > 0" pattern skips null, zero and negative values, so those filters are not
        // applied.
        if (f.Tipo is > 0) { var tipo = (short)f.Tipo.Value; q = q.Where(x => (int?)x.Tipo == tipo); }
        if (f.Responsable is > 0) { var responsable = (short)f.Responsable.Value; q = q.Where(x => (int?)x.Responsable == responsable); }
        if (f.Estado is > 0) { var estado = (short)f.Estado.Value; q = q.Where(x => (int?)x.Estado == estado); }
        if (f.Cuenta is > 0) { var cuenta = f.Cuenta.Value; q = q.Where(x => x.Cuenta == cuenta); }

        // Solo pendientes (sin fecha de realidad), salvo que se pidan también
        // las realizadas.
        if (f.IncluirRealizadas != true)
            q = q.Where(x => x.Fecrea == null);

        // Ocultar vencidas: pendientes con Fecven anterior a hoy.
        if (f.MostrarVencidas == false)
        {
            var hoyVencidas = DateTime.Today;
            // Rows that are done or have no due date always stay; only pending rows due before
            // today are removed.
            q = q.Where(x => x.Fecrea != null || x.Fecven == null || x.Fecven >= hoyVencidas);
        }

        // Sin actividad en X días: sin fecha de realidad y (Fecven anterior a
        // hoy o último contacto con suficiente antigüedad).
        if (f.DiasSinActividad is > 0)
        {
            var hoy = DateTime.Today;
            // For example, 30 days checked today gives a limit 30 days back, and a contact exactly
            // on that day counts as inactive.
            var limite = hoy.AddDays(-f.DiasSinActividad.Value);
            q = q.Where(x =>
                x.Fecrea == null &&
                (x.Fecven != null && x.Fecven < hoy ||
                 x.Fecalt != null && x.Fecalt <= limite));
        }

        if (!string.IsNullOrWhiteSpace(f.Texto))
        {
            var n = f.Texto.Trim();
            // Both sides are upper-cased, so the match ignores case; any % or _ typed by the user
            // still act as LIKE wildcards.
            var patron = "%" + n.ToUpperInvariant() + "%";
            // A leading '#' is allowed, so "#42" also matches Numero 42; text that is not a number
            // gives -1 and falls back to the text matches only.
            var numero = int.TryParse(n.TrimStart('#'), out var v) ? v : -1;
            q = q.Where(x =>
                x.Numero == numero ||
                (x.Problema != null && EF.Functions.Like(x.Problema.ToUpper(), patron)) ||
                (x.Solucion != null && EF.Functions.Like(x.Solucion.ToUpper(), patron)) ||
                (x.CuentaNombre != null && EF.Functions.Like(x.CuentaNombre.ToUpper(), patron)));
        }
        return q;
    }

    /// <summary>
    /// El filtro de responsable del listado puede llegar también por nombre:
    /// se añaden los alias cuyo Sc002u coincide con el nombre en mayúsculas o
    /// con su clave normalizada.
    /// </summary>
    private static async Task TraducirResponsableAsync(SabioDbContext.SabioDbContext db, CrmOportunidadesFiltroDTO f, CancellationToken ct)
    {
        // This only runs when both a positive Responsable and a non-blank name arrive; otherwise
        // Responsables is left as it came.
        if (f.Responsable is not > 0 || string.IsNullOrWhiteSpace(f.ResponsableNombre)) return;
        var nombre = f.ResponsableNombre.Trim();
        var aliases = await db.CrmUsuarios.AsNoTracking()
            .Where(u => u.Sc002u == nombre.ToUpper() || u.Sc002u == ClaveNombre(nombre))
            .Where(u => u.Idsc002 != null).Select(u => u.Idsc002!.Value)
            .Distinct().ToListAsync(ct);
        // The alias ids that match the name are combined with the numeric Responsable, so the
        // filter keeps both forms, and Distinct only removes repeats among the aliases.
        f.Responsables = aliases.Append((int)f.Responsable).ToArray();
    }

    /// <summary>Detalle por número.</summary>
    private static async Task<CrmOportunidadDTO?> ObtenerInternoAsync(SabioDbContext.SabioDbContext db, int numero, CancellationToken ct)
    {
        // This returns null when no row has this number.
        var f = await Base(db).FirstOrDefaultAsync(x => x.Numero == numero, ct);
        if (f is null) return null;
        var lista = await MapearAsync(db, new List<Fila> { f }, ct);
        return lista.FirstOrDefault();
    }

    private static async Task<List<CrmOportunidadDTO>> MapearAsync(SabioDbContext.SabioDbContext db, List<Fila> filas, CancellationToken ct)
    {
        // All catalogues are read again on every call, even when only one row is mapped.
        var cat = await LeerCatalogosAsync(db, ct);
        return filas.Select(f => new CrmOportunidadDTO
        {
            Numero = f.Numero,
            Tipo = f.Tipo ?? 0,
            // 1 Consulta, 2 Oportunidad, 3 Incidencia, 4 Acompañamiento.
            // Cualquier otro valor es bandera visible, no se reinterpreta.
            TipoNombre = f.Tipo switch
            {
                1 => "Consulta",
                2 => "Oportunidad",
                3 => "Incidencia",
                4 => "Acompañamiento",
                _ => "Sin tipo"
            },
            Cuenta = f.Cuenta ?? 0,
            CuentaNombre = f.CuentaNombre,
            Estado = f.Estado ?? 0,
            EstadoNombre = cat.Estados.TryGetValue(f.Estado ?? -1, out var ne) ? ne : null,
            Responsable = f.Responsable ?? 0,
            ResponsableNombre = cat.Responsables.TryGetValue(f.Responsable ?? -1, out var nr) ? nr.Nombre : null,
            Motivo = f.Motivo ?? 0,
            MotivoNombre = cat.Motivos.TryGetValue(f.Motivo ?? -1, out var nm) ? nm : null,
            Usuario = f.Usuario ?? 0,
            UsuarioNombre = cat.Responsables.TryGetValue(f.Usuario ?? -1, out var nu) ? nu.Nombre : null,
            Problema = f.Problema,
            Solucion = f.Solucion,
            Realizada = Combinar(f.Fecrea, f.Horrea),
            Vencimiento = Combinar(f.Fecven, f.Horven),
            FechaAlta = Combinar(f.Fecalt, f.Horalt),
            Pago = f.Pago > 0,
            Vencida = EstaVencida(f.Fecven, f.Horven, f.Fecrea, DateTime.Now)
        }).ToList();
    }


    /// <summary>
    /// Clave comparable de un nombre para resolver atribución por nombre contra
    /// CrmUsuarios.Sc002u: trim, espacios colapsados, MAYÚSCULAS y sin acentos.
    /// </summary>
    internal static string ClaveNombre(string nombre)
    {
        // Spaces are collapsed and accents removed after the text is decomposed, e.g. " José
        // Pérez " becomes "JOSE PEREZ"; a null name gives "".
        var b = string.Join(' ', (nombre ?? "")
            .Split(' ', StringSplitOptions.RemoveEmptyEntries))
            .ToUpperInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(b.Length);
        foreach (var c in b)
            if (CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark)
                sb.Append(c);
        return sb.ToString();
    }

    /// <summary>
    /// Resuelve el Responsable (alias IDSC002, espacio 0..255) que pondrá la
    /// fila. Primero lo que venga ya resuelto; luego correspondencia exacta por
    /// nombre; por último el Responsable recibido si no es de administración.
    /// Falla explícita si nada encaja: no hay respaldo por defecto.
    /// </summary>
    private static async Task<int> ResolverResponsableAsync(SabioDbContext.SabioDbContext db, string? alias, int responsable, CancellationToken ct)
    {
        // Alias ya resuelto por el cliente.
        if (!string.IsNullOrWhiteSpace(alias) &&
            int.TryParse(alias, out var resuelto) && resuelto is >= 0 and <= 255)
            return resuelto;

        // Nombre exacto contra CrmUsuarios.Sc002u (clave normalizada en memoria),
        // con y sin espacios.
        if (!string.IsNullOrWhiteSpace(alias))
        {
            // The key is computed in memory because ClaveNombre cannot be translated to SQL, so
            // every user with an id is loaded.
            var clave = ClaveNombre(alias);
            var usuarios = await db.CrmUsuarios.AsNoTracking()
                .Where(u => u.Idsc002 != null).Select(u => new { u.Idsc002, u.Sc002u })
                .ToListAsync(ct);
            // Each name is tried in two forms: with "jose  perez" the key "JOSE PEREZ" and also
            // "JOSEPEREZ". When several users match, the first one in read order wins.
            var hit = usuarios.FirstOrDefault(u =>
                u.Sc002u == clave || u.Sc002u == clave.Replace(" ", ""));
            if (hit?.Idsc002 is int k) return k;
        }

        // Responsable solo si NO cae en el espacio de administración (100+),
        // que no es atribución comercial.
        if (responsable is >= 0 and <= 99) return responsable;

        // There is no default user; callers must handle this exception.
        throw new InvalidOperationException(
            "No se pudo resolver el Responsable (no es un alias del espacio 0..99 ni un usuario comercial). " +
            "No se usa el respaldo legacy a USRDEMO.");
    }
}
