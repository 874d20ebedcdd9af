using System.Globalization;
using System.Linq.Expressions;
using System.Reflection;
using System.Text.Json;
using Comunes;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using QuataTia.DTOs.Versiones;
using SabioDbContext;

namespace SabioAPI.Services.Versiones;

/// <summary>El viaje hacia atrás: lo poco y nada no lo toca, y lo que no se puede deshacer se lo dice;
/// esa es toda la gracia del ofrecer y dar después (versiones.md §9).</summary>
public sealed partial class VersionesService : ServiceErrorBase, Interfaces.IVersionesService
{
    private async Task<(VersionesModel? Version, string? Motivo, List<Decision> Decisiones)> PrepararAsync(
        string alias, SabioDbContext.SabioDbContext db, int numero, VersionRevertirRequestDTO pedido, CancellationToken ct)
    {
        if (!await DisponibleAsync(db, ct))
            return (null, "La base no tiene las tablas de versiones: actualizá la estructura.", []);

        // Las marcas atrasadas pasan al medidor de precios antes de la vista previa, para que el permiso se vea igual que al grabar (versiones.md §14.3).
        await MigrarPreciosAsync(alias, ct);
        Vista vista = await VistaAsync(alias);
        VersionesModel? version = await Visibles(db.Versiones.AsNoTracking(), vista).FirstOrDefaultAsync(v => v.Numero == numero, ct);
        if (version is null) return (null, "Esa versión no está.", []);

        Datos datos = await DatosAsync(db, [version], ct);
        (bool revertible, string? motivo) = Revertible(version, datos);
        if (!revertible) return (version, motivo, []);

        List<Versiones_DetModel> detalle = await db.Versiones_Det.AsNoTracking()
            .Where(d => d.Numver == numero).OrderBy(d => d.Orden).ToListAsync(ct);
        List<Grupo> grupos = Agrupar(detalle);
        if (pedido.Registros is { Count: > 0 })
        {
            // Requested tables are trimmed and upper-cased and keys are only trimmed, to match how
            // groups store them; a null table or key becomes an empty string and then matches no
            // group.
            HashSet<(string, string)> pedidos = pedido.Registros.Select(e => ((e.Tabla ?? "").Trim().ToUpperInvariant(), (e.Clave ?? "").Trim())).ToHashSet();
            grupos = grupos.Where(g => pedidos.Contains((g.Tabla, g.Clave))).ToList();
        }
        // Either the version has no detail rows or none of the requested records belong to it;
        // both end the same way, with no decisions.
        if (grupos.Count == 0) return (version, "La versión no tiene esos registros.", []);

        // Every earlier REVIERTE of this version, so records already returned by a partial
        // reversal are reported instead of being reverted twice.
        List<int> revisiones = await db.Versiones.AsNoTracking()
            .Where(r => r.Revierte == numero && r.Accion == "REVIERTE").Select(r => r.Numero).ToListAsync(ct);
        Dictionary<(string, string), int> yaRevertidos = await RevertidosEnAsync(db, revisiones, ct);
        bool propia = version.Usuari == Usuari();
        // The permission reason is returned alongside the decisions rather than stopping here, so
        // the preview still lists every record even when the user may not apply it.
        string? motivoPermiso = await VersionesPermisos.MotivoParaDeshacerAsync(_config, db, alias, (version.Tipo ?? "").Trim(), propia,
            grupos.Select(g => (g.Tabla, g.Clave, g.Operac)), ct, version.Casous);
        // Precarga las entidades de cada tabla de una vez, para no buscarlas una por una al decidir.
        foreach (IGrouping<string, Grupo> porTabla in grupos.GroupBy(g => g.Tabla))
            if (VersionesModelo.Entidad(db, porTabla.Key) is { } entidad)
                await VersionesModelo.PrecargarAsync(db, entidad, porTabla.Select(g => g.Clave), ct);
        // Only ARTICULOS rows that were created (ALTA) need the movement check, because reverting
        // them deletes the article.
        HashSet<string> conMovimientos = await ConMovimientosAsync(db, grupos.Where(g => g.Tabla == "ARTICULOS" && g.Operac == "ALTA").Select(g => g.Clave).ToList(), ct);
        List<Decision> decisiones = [];
        int busquedas = 0;
        foreach (Grupo g in grupos)
        {
            if (yaRevertidos.TryGetValue((g.Tabla, g.Clave), out int en))
            { decisiones.Add(new Decision { Grupo = g, Motivo = $"Ya se revirtió en la versión #{en}.", CambiadoEn = en }); continue; }
            Decision d = await DecidirAsync(db, g, conMovimientos, ct);
            // Con un solo registro la vista decía "lo cambiaron" sin nombrar la versión, y a veces estaba ahí
            // mismo, a un renglón de ⇒: el motivo nombra la versión que lo cambió para ir directo a ella.
            if (!d.Vuelve && d.CambiadoEn is null && d.Actual is not null && busquedas++ < TopeBusquedas)
                d.CambiadoEn = await CambiadoDespuesAsync(db, g, numero, ct);
            // A motive that already holds '#' (such as "already reverted in #n") names its
            // version, so the number is appended only once.
            if (d.CambiadoEn is { } cuando && d.Motivo is not null && !d.Motivo.Contains('#'))
                d.Motivo += $" (versión #{cuando}).";
            decisiones.Add(d);
        }
        return (version, motivoPermiso, decisiones);
    }

    /// <summary>Mira el registro y dice qué pasaría al deshacer sobre él.</summary>
    private static async Task<Decision> DecidirAsync(
        SabioDbContext.SabioDbContext db, Grupo g, HashSet<string> conMovimientos, CancellationToken ct)
    {
        IEntityType? entidad = VersionesModelo.Entidad(db, g.Tabla);
        Decision d = new() { Grupo = g, Entidad = entidad };
        if (entidad is null) { d.Motivo = "La tabla ya no está en el sistema."; return d; }
        object?[]? valores = VersionesModelo.ValoresClave(entidad, g.Clave);
        if (valores is null) { d.Motivo = "No se pudo leer la clave del registro."; return d; }
        // Null here means no row with that key exists today; each operation below reads that
        // differently.
        d.Actual = await db.FindAsync(entidad.ClrType, valores, ct);

        switch (g.Operac)
        {
            // El de baja: lo reconstruye desde su foto y lo da de alta; el que da de alta: como está,
            // siempre que no haya cambiado desde entonces.
            case "BAJA":
                // A BAJA is undone by recreating the row, which is impossible if another row now
                // holds the same key.
                if (d.Actual is not null) { d.Motivo = "El código ya se volvió a usar: hay otro registro con esa clave."; return d; }
                d.Nuevo = VersionesModelo.DesdeFoto(entidad, g.ConFoto?.Foto);
                if (d.Nuevo is null) { d.Motivo = "La foto del registro no se puede leer."; return d; }
                // Los cambios del grupo vuelven a su valor anterior encima de lo que trae la foto.
                foreach (Versiones_DetModel cambio in g.Cambios)
                {
                    IProperty? pr = VersionesModelo.Propiedad(entidad, cambio.Campo);
                    if (pr?.PropertyInfo is { } pi && !VersionesModelo.EsSecreto(cambio.Campo) &&
                        VersionesModelo.Convertir(pr, cambio.Antnum, cambio.Anttex, out object? antiguo))
                        pi.SetValue(d.Nuevo, antiguo);
                }
                return d;
            case "ALTA":
                if (d.Actual is null) { d.Motivo = "Ya no existe: lo dieron de baja después."; return d; }
                // Every non-key field in the creation snapshot has to match today's value; any
                // difference means the row was edited after it was created, and deleting it would
                // lose that edit.
                foreach ((string campo, (decimal? num, string? tex)) in VersionesModelo.LeerFoto(g.ConFoto?.Foto))
                {
                    IProperty? p = VersionesModelo.Propiedad(entidad, campo);
                    // Key fields are skipped because the row was found by that key and they
                    // already match.
                    if (p is null || p.IsKey() || p.PropertyInfo is null) continue;
                    if (!VersionesModelo.Igual(p, p.PropertyInfo.GetValue(d.Actual), num, tex))
                    { d.Motivo = "Lo cambiaron después del alta"; return d; }
                }
                // Un artículo que ya tiene movimientos no se da de baja.
                if (g.Tabla == "ARTICULOS" && conMovimientos.Contains(g.Clave))
                    d.Motivo = "Ya tiene movimientos: no se puede dar de baja.";
                return d;

            // El de modificación: cada campo que cambió tiene que seguir como quedó (el nuevo), y así vuelve.
            default:
                if (d.Actual is null) { d.Motivo = "Ya no existe: lo dieron de baja después."; return d; }
                foreach (Versiones_DetModel c in g.Cambios)
                {
                    IProperty? p = VersionesModelo.Propiedad(entidad, c.Campo);
                    if (p is null || p.PropertyInfo is null) continue;
                    // Secret fields are neither compared nor restored, and they are also left out
                    // when the reversal is recorded.
                    if (VersionesModelo.EsSecreto(c.Campo)) continue;
                    // The current value must still equal the value this version left
                    // (Desnum/Destex); otherwise a later change would be overwritten by the
                    // restore.
                    if (!VersionesModelo.Igual(p, p.PropertyInfo.GetValue(d.Actual), c.Desnum, c.Destex))
                    { d.Motivo = $"{VersionesEtiquetas.Campo(entidad, c.Campo)} cambió después"; return d; }
                    if (!VersionesModelo.Convertir(p, c.Antnum, c.Anttex, out object? valor))
                    { d.Motivo = $"No se pudo volver {VersionesEtiquetas.Campo(entidad, c.Campo)} al valor anterior."; return d; }
                    d.Valores.Add((p, valor));
                }
                // A MODI whose every field is secret or unknown has nothing to restore, so it is
                // reported instead of producing an empty reversal.
                if (d.Valores.Count == 0) d.Motivo = "No tiene campos que se puedan volver.";
                return d;
        }
    }

    /// <summary>Los códigos que algún movimiento usó: un artículo así no se puede dar de baja.</summary>
    private static async Task<HashSet<string>> ConMovimientosAsync(SabioDbContext.SabioDbContext db, List<string> codigos, CancellationToken ct)
    {
        HashSet<string> usados = new(StringComparer.Ordinal);
        // Codes are queried in batches of TopeListado so each IN list stays bounded; for example,
        // 2,500 codes with a cap of 1,000 take three batches.
        for (int i = 0; i < codigos.Count; i += TopeListado)
        {
            List<string> lote = [.. codigos.Skip(i).Take(TopeListado)];
            // Ordinal comparison, so codes differing only in case or accents are treated as
            // different codes, just as they are compared in memory.
            usados.UnionWith(await db.Detmovcontables.AsNoTracking().Where(d => lote.Contains(d.Codart)).Select(d => d.Codart).Distinct().ToListAsync(ct));
            usados.UnionWith(await db.Detmovnoconart.AsNoTracking().Where(d => lote.Contains(d.Codart)).Select(d => d.Codart).Distinct().ToListAsync(ct));
            usados.UnionWith(await db.Det_Mov_Articulos.AsNoTracking().Where(d => lote.Contains(d.Articu)).Select(d => d.Articu).Distinct().ToListAsync(ct));
        }
        return usados;
    }

    /// <summary>Si este registro lo cambió una versión más reciente: para nombrarla y no dejar al operario a ciegas.</summary>
    private static async Task<int?> CambiadoDespuesAsync(SabioDbContext.SabioDbContext db, Grupo g, int numero, CancellationToken ct)
        => await db.Versiones_Det.AsNoTracking()
            .Where(d => d.Tabla == g.Tabla && d.Clave == g.Clave && d.Numver > numero)
            .OrderBy(d => d.Numver).Select(d => (int?)d.Numver).FirstOrDefaultAsync(ct);

    /// <summary>Registros de la versión de abajo que todavía no tienen su <c>REVIERTE</c>:
    /// si es cero, ya no queda nada por volver (versiones.md §12.3).</summary>
    private static async Task<int> QuedanSinRevertirAsync(SabioDbContext.SabioDbContext db, int numero, CancellationToken ct)
    {
        List<Versiones_DetModel> det = await db.Versiones_Det.AsNoTracking().Where(d => d.Numver == numero).ToListAsync(ct);
        List<Grupo> grupos = Agrupar(det);
        List<int> revisiones = await db.Versiones.AsNoTracking()
            .Where(r => r.Revierte == numero && r.Accion == "REVIERTE").Select(r => r.Numero).ToListAsync(ct);
        // Reversals added in this same context but not yet saved also count, so a REVIERTE written
        // earlier in the current unit of work is not read as still pending.
        revisiones.AddRange(db.ChangeTracker.Entries<VersionesModel>()
            .Where(e => e.State == EntityState.Added && e.Entity.Revierte == numero && e.Entity.Accion == "REVIERTE")
            .Select(e => e.Entity.Numero));
        // Distinct because a pending reversal can also appear in the query above once it has been
        // persisted, and a number should be looked up once.
        Dictionary<(string, string), int> hechos = await RevertidosEnAsync(db, [.. revisiones.Distinct()], ct);
        return grupos.Count(g => !hechos.ContainsKey((g.Tabla, g.Clave)));
    }

    /// <summary>La mitad que parte de vuelta lo que hizo la operación: BAJA crea el registro con la foto,
    /// MODI restaura el estado anterior, ALTA lo borra con la foto (versiones.md §3.5).</summary>
    private static void Invertir(VersionEnCurso reversion, Grupo g)
    {
        switch (g.Operac)
        {
            // A missing snapshot falls back to an empty JSON object, so the reversal still records
            // the operation.
            case "BAJA": reversion.Alta(g.Tabla, g.Clave, g.ConFoto?.Foto ?? "{}"); break;
            case "ALTA": reversion.Baja(g.Tabla, g.Clave, g.ConFoto?.Foto ?? "{}"); break;
            default:
                foreach (Versiones_DetModel c in g.Cambios)
                    if (!VersionesModelo.EsSecreto(c.Campo))
                        reversion.Cambio(g.Tabla, g.Clave, c.Campo.Trim(), c.Desnum, c.Antnum, c.Destex, c.Anttex);
                break;
        }
    }

    /// <summary>Graba la cabecera de la revisión y su enlace, y la persiste; devuelve su número (§9.9–9.10).</summary>
    private async Task<int> GrabarCabeceraAsync(
        string alias, SabioDbContext.SabioDbContext db, VersionEnCurso version, string accion, int revierte, CancellationToken ct)
    {
        int? nuevo = await GrabarAsync(alias, db, version, ct);
        // A null number means the reversal header was not written; throwing stops the caller
        // before it links or reports a version that does not exist.
        if (nuevo is not int numero) throw new InvalidOperationException("No se pudo grabar la versión de la reversión.");
        // The header was just added by GrabarAsync, so it is read from the local tracker, and
        // Accion and Revierte are set on it before the second save that persists the link.
        VersionesModel cab = db.Versiones.Local.First(v => v.Numero == numero);
        cab.Accion = accion; cab.Revierte = revierte;
        await db.SaveChangesAsync(ct);
        return numero;
    }

    private static void Resumir(VersionVistaPreviaDTO salida, List<Decision> decisiones)
    {
        foreach (Decision d in decisiones)
        {
            if (d.Vuelve)
            {
                salida.Vuelven++;
                switch (d.Grupo.Operac)
                {
                    case "ALTA": salida.SeDanDeBaja++; break;
                    case "BAJA": salida.SeDanDeAlta++; break;
                    default: salida.VuelvenAlAnterior++; break;
                }
            }
            else
                // En pantalla nombra el registro de verdad (el artículo por su nombre), no el
                // código pelado; si no se encontró, el código, como siempre.
                salida.Salteados.Add(new VersionSalteadoDTO
                {
                    Tabla = d.Grupo.Tabla, Clave = d.Grupo.Clave,
                    Descripcion = d.Descripcion
                        ?? (d.Entidad is not null && d.Actual is not null ? Descripcion(d.Entidad, p => p.PropertyInfo?.GetValue(d.Actual)) : null),
                    Motivo = d.Motivo!.TrimEnd('.') + ".", CambiadoEn = d.CambiadoEn
                });
        }
    }

    /// <summary>Un registro para la vista previa: si vuelve o por qué no, su descripción y, en las
    /// modificaciones, sus campos con el valor que tienen hoy (versiones.md §11.5).</summary>
    private static VersionPreviaRegistroDTO Previa(Decision d)
    {
        VersionPreviaRegistroDTO r = new()
        {
            Tabla = d.Grupo.Tabla, Clave = d.Grupo.Clave, Operacion = d.Grupo.Operac, Vuelve = d.Vuelve,
            Motivo = d.Vuelve ? null : d.Motivo!.TrimEnd('.') + ".",
            Descripcion = d.Descripcion
                ?? (d.Entidad is not null && d.Actual is not null ? Descripcion(d.Entidad, p => p.PropertyInfo?.GetValue(d.Actual)) : null)
                ?? Descripcion(d.Entidad, d.Grupo)
        };
        // Field rows are listed only for MODI; for ALTA and BAJA the snapshot is not shown field
        // by field.
        foreach (VersionCampoDTO c in Campos(d.Entidad, d.Grupo).Where(c => d.Grupo.Operac == "MODI"))
        {
            IProperty? p = d.Entidad is null ? null : VersionesModelo.Propiedad(d.Entidad, c.Campo);
            // Hidden fields never get today's value filled in, so the preview does not show a
            // value the field list marks as hidden.
            if (p?.PropertyInfo is not null && d.Actual is not null && !c.Oculto &&
                VersionesModelo.Guardable(p, p.PropertyInfo.GetValue(d.Actual), out decimal? num, out string? tex))
            { c.HoyNumero = num; c.Hoy = num is not null ? Numero(num) : tex; }
            r.Campos.Add(c);
        }
        return r;
    }

    /// <summary>
    /// Uses the es-AR group separator, so 1234 becomes "1.234 registros"; exactly one gives the
    /// singular form.
    /// </summary>
    private static string Registros(int n) => n == 1 ? "1 registro" : n.ToString("#,0", CultureInfo.GetCultureInfo("es-AR")) + " registros";
}
