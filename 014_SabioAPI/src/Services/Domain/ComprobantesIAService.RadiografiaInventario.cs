/*
 * Builds read-only reports on voucher types for one database alias: a detailed profile of a single
 * type, and an inventory of the whole database. Both public methods first call SinLecturaAsync; a
 * non-null result becomes the only warning, and the database is not opened. Otherwise they open a
 * context from _factory for the alias and load the types table into memory. They count each code's
 * rows per movement table with ContarFilasAsync, check those counts against the declared table
 * with HayInconsistencia, and parse the circuit text from LeerCircuitoAsync into
 * origin–destination pairs. Each method then passes its DTO to a warning builder that appends
 * messages to Avisos.
 */
using System.Text.RegularExpressions;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;
using QuataTia.Tools;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

/// <summary>
/// Lectura de la estructura de comprobantes.
///
/// Sólo lectura: esto responde «qué hay y cómo se encadena», para que el resto del iA
/// edite por consigna en vez de tocar la tabla a mano.
/// </summary>
public sealed partial class ComprobantesIAService : ServiceErrorBase, IComprobantesIAService
{
    /// <summary>
    /// When no type matches, the DTO returns without Existe set to true and with no warnings, so
    /// callers must check Existe rather than Avisos.
    /// </summary>
    public async Task<ComprobanteTipoRadiografiaDTO> RadiografiaTipoAsync(string alias, string codigo,
                                                                         CancellationToken ct,
                                                                         bool operadorSupervisor = false)
    {
        // The code is normalized once so that the type lookup, the row counts and the circuit
        // parsing all use the same trimmed upper-case form. A null code becomes empty and matches
        // only a type whose trimmed code is empty.
        string buscado = (codigo ?? string.Empty).Trim().ToUpperInvariant();

        var dto = new ComprobanteTipoRadiografiaDTO { Alias = alias, Codigo = buscado };

        if (await SinLecturaAsync(alias, operadorSupervisor, ct).ConfigureAwait(false) is { } bloqueo)
        {
            dto.Avisos.Add(bloqueo);
            return dto;
        }

        await using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);

        // Se baja la tabla de tipos y se busca en memoria, sin distinguir mayúsculas
        // y sin los espacios que pueda tener el código.
        var tipos = await db.Comprobantes.AsNoTracking().ToListAsync(ct);

        // Takes the first match, so if several rows differ only in case or padding, the later ones
        // are ignored.
        ComprobantesModel? tipo = tipos.FirstOrDefault(
            c => string.Equals((c.Codigo ?? "").Trim(), buscado, StringComparison.OrdinalIgnoreCase));

        if (tipo is null) return dto;

        dto.Existe = true;
        dto.Descripcion  = tipo.Descri?.Trim();
        dto.Tipo         = tipo.Tipo;
        // The class name comes from a separate query; it is null when Tipocom has no row with that
        // number.
        dto.TipoNombre   = await db.Tipocom.AsNoTracking().Where(t => t.Numero == tipo.Tipo)
                                            .Select(t => t.Nombre).FirstOrDefaultAsync(ct);
        dto.TablaDeclarada = tipo.Tabla?.Trim();

        // Cada indicador tal cual quedó, sin reinterpretar.
        dto.AfectaSaldo       = tipo.Afesal;
        dto.SignoSaldo        = tipo.Signo?.Trim();
        dto.AfectaStock       = tipo.Afestk;
        dto.SignoStock        = tipo.Sigstk?.Trim();
        // Only the value 1 counts as true here and in Presup below; null or any other number gives
        // false.
        dto.ComprometeStock   = tipo.Cprstk.GetValueOrDefault() == 1;
        dto.SignoComprometido = tipo.Sigcpr?.Trim();
        dto.DescuentaComprometido = tipo.Descpr.GetValueOrDefault();
        dto.LibroIva          = tipo.Libiva;
        dto.EsPresupuesto     = tipo.Presup.GetValueOrDefault() == 1;
        // Both an empty Contra and the literal "---" are reported as null.
        dto.Contra            = string.IsNullOrWhiteSpace(tipo.Contra) || tipo.Contra.Trim() == "---"
                                ? null : tipo.Contra.Trim();
        dto.TipoCuenta        = tipo.Tipcue;

        // These counts must be filled before HayInconsistencia and Avisar run, because both read
        // this dictionary.
        dto.FilasPorTabla         = await ContarFilasAsync(db, buscado, ct);
        dto.TablaInconsistente    = HayInconsistencia(dto.TablaDeclarada, dto.FilasPorTabla);

        // A decoded behaviour keeps its key even when the catalog has no definition for it. An
        // empty value is stored as null, so it shows as absent rather than blank.
        foreach (ComportamientoCatalog.ComportamientoLeido c in ComportamientoCatalog.Decodificar(tipo.Compor))
            dto.Comportamientos.Add(new ComprobanteComportamientoDTO
            {
                Clave = c.Clave,
                Etiqueta = c.Def?.Label ?? "(no está en el catálogo de comportamientos)",
                Grupo = c.Def?.Group,
                Valor = c.Valor.Length > 0 ? c.Valor : null,
            });

        dto.Talonarios = await TalonariosDeAsync(db, buscado, ct);

        // The circuit is read once and parsed twice: once for destinations leaving this code, and
        // once for origins arriving at it.
        string circuito = await LeerCircuitoAsync(db, ct);
        dto.ContinuaHacia = TramosDesde(circuito, buscado);
        dto.VieneDesde    = TramosHacia  (circuito, buscado);

        // Runs last because its checks read the talonarios, the row counts and both circuit lists
        // filled above.
        Avisar(dto);

        return dto;
    }

    public async Task<ComprobanteInventarioDTO> InventarioAsync(string alias, CancellationToken ct,
                                                                bool operadorSupervisor = false)
    {
        var dto = new ComprobanteInventarioDTO { Alias = alias };

        if (await SinLecturaAsync(alias, operadorSupervisor, ct).ConfigureAwait(false) is { } bloqueo)
        {
            dto.Avisos.Add(bloqueo);
            return dto;
        }

        await using SabioDbContext.SabioDbContext db = _factory.CreateDbContext(alias);

        // The company name comes from the lowest-numbered Empresas row; it is an empty string when
        // there are no rows.
        dto.Empresa = (await db.Empresas.AsNoTracking().OrderBy(e => e.Numero)
                                 .Select(e => e.Nombre).FirstOrDefaultAsync(ct))?.Trim() ?? string.Empty;

        var tipos = await db.Comprobantes.AsNoTracking().ToListAsync(ct);
        var clases = await db.Tipocom.AsNoTracking().ToDictionaryAsync(t => t.Numero, t => t.Nombre, ct);

        dto.Tipos = tipos.Count;

        // Groups are ordered by class number. Each key joins the number with the trimmed Tipocom
        // name. For example, class 2 with no Tipocom row gives "2 (sin nombre)".
        foreach (IGrouping<short, ComprobantesModel> grupo in tipos.GroupBy(t => t.Tipo).OrderBy(g => g.Key))
        {
            string? clase = clases.TryGetValue(grupo.Key, out string? n) ? n?.Trim() : null;
            dto.TiposPorClase[$"{grupo.Key} {clase ?? "(sin nombre)"}"] = grupo.Count();
        }

        dto.Talonarios   = await db.Talonarios.CountAsync(ct);
        dto.Vinculos     = await db.Comproxtal.CountAsync(ct);
        dto.Cajas        = await db.Cajas.CountAsync(ct);
        dto.Depositos    = await db.Depositos.CountAsync(ct);
        dto.UnidadesNegocio = await db.Unidadnegocio.CountAsync(ct);
        dto.Sucursales   = await db.Sucursales.CountAsync(ct);
        dto.Letras       = await db.Letras.CountAsync(ct);

        string circuito = await LeerCircuitoAsync(db, ct);
        dto.Circuito = circuito;
        dto.CircuitoLargo = circuito.Length;
        // Empty pieces between semicolons are dropped, so "ABC->DEF;;GHI->JKL;" counts 2 segments.
        dto.CircuitoTramos = circuito.Length == 0 ? 0
            : circuito.Split(';', StringSplitOptions.RemoveEmptyEntries).Length;

        // Existing codes are normalized the same way as circuit codes, and blank codes are left
        // out, so the set lookup below compares like with like.
        HashSet<string> existentes = [.. tipos.Select(t => (t.Codigo ?? "").Trim().ToUpperInvariant())
                                              .Where(c => c.Length > 0)];

        // Both sides of every segment are kept only when they are exactly three characters long
        // and absent from the types table. The results are de-duplicated and sorted ordinally. For
        // example, "ABC->XYZ" with XYZ missing lists XYZ. Unlike Tramos, a longer side is dropped
        // here rather than cut to three characters.
        dto.CircuitoCodigosFaltantes = [.. circuito.Split(';', StringSplitOptions.RemoveEmptyEntries)
                                                   .SelectMany(t => t.Split("->", StringSplitOptions.RemoveEmptyEntries))
                                                   .Select(c => c.Trim().ToUpperInvariant())
                                                   .Where(c => c.Length == 3 && !existentes.Contains(c))
                                                   .Distinct(StringComparer.Ordinal)
                                                   .OrderBy(c => c, StringComparer.Ordinal)];

        // Un tipo de venta o compra sin talonario no puede emitir.
        HashSet<string> conTalonario = (await db.Comproxtal.AsNoTracking().Select(v => v.Compro).ToListAsync(ct))
                                           .Select(c => (c ?? "").Trim().ToUpperInvariant()).ToHashSet(StringComparer.Ordinal);

        // ContarFilasAsync runs four count queries for each non-blank code, so this loop's cost
        // grows with the number of types.
        foreach (ComprobantesModel t in tipos.OrderBy(t => t.Codigo, StringComparer.Ordinal))
        {
            string cod = (t.Codigo ?? "").Trim().ToUpperInvariant();
            if (cod.Length == 0) continue;

            // Only classes 1 and 2 are checked for a linked talonario.
            bool ventaOCompra = t.Tipo is 1 or 2;

            if (ventaOCompra && !conTalonario.Contains(cod))
                dto.TiposSinTalonario.Add(cod);

            if (HayInconsistencia(t.Tabla?.Trim(), await ContarFilasAsync(db, cod, ct)))
                dto.TiposMalRotulados.Add(cod);
        }

        dto.LetrasNecesarias = await LetrasNecesariasAsync(db, ct);

        AvisarInventario(dto);

        return dto;
    }

    /// <summary>
    /// Todas las tablas en que un comprobante puede tener filas, contadas de una vez.
    /// Sólo figuran las tablas con alguna fila.
    /// </summary>
    static async Task<Dictionary<string, int>> ContarFilasAsync(SabioDbContext.SabioDbContext db, string codigo,
                                                                CancellationToken ct)
    {
        // Keys are compared ordinally, but HayInconsistencia compares them against the declared
        // table ignoring case.
        var filas = new Dictionary<string, int>(StringComparer.Ordinal);

        // A table is added only when its count is above zero, so an empty dictionary means the
        // code has no rows in any of the four tables.
        if (await db.Movcontables.AsNoTracking().CountAsync(m => m.Compro == codigo, ct) is var c1 and > 0)
            filas[TablaContable] = c1;
        if (await db.Movnocontables.AsNoTracking().CountAsync(m => m.Compro == codigo, ct) is var c2 and > 0)
            filas[TablaNoContable] = c2;
        if (await db.Cancelatorios.AsNoTracking().CountAsync(m => m.Compro == codigo, ct) is var c3 and > 0)
            filas["CANCELATORIOS"] = c3;
        if (await db.Mov_Articulos.AsNoTracking().CountAsync(m => m.Compro == codigo, ct) is var c4 and > 0)
            filas["MOV_ARTICULOS"] = c4;

        return filas;
    }

    /// <summary>
    /// With no rows there is nothing to contradict. Otherwise, any table holding rows that differs
    /// from the declared one, ignoring case, makes the result true. For example, declared
    /// MOV_ARTICULOS with rows in MOV_ARTICULOS and CANCELATORIOS gives true.
    /// </summary>
    static bool HayInconsistencia(string? declarada, Dictionary<string, int> filas)
    {
        if (filas.Count == 0) return false;

        string d = (declarada ?? string.Empty).Trim();
        return filas.Keys.Any(t => !string.Equals(t, d, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>REGLACOMPR.TEXTO1 — una regla <c>DESDE-&gt;HASTA</c> por cada <c>;</c>.</summary>
    static async Task<string> LeerCircuitoAsync(SabioDbContext.SabioDbContext db, CancellationToken ct)
    {
        // A missing parameter row and a null Texto1 both give an empty string.
        ParametrosModel? p = await db.Parametros.AsNoTracking()
                                      .FirstOrDefaultAsync(x => x.Codigo == ParametroCircuito, ct);
        return (p?.Texto1 ?? string.Empty).Trim();
    }

    /// <summary>Reglas cuyo código de salida es éste.</summary>
    static List<string> TramosDesde(string circuito, string codigo) =>
        [.. Tramos(circuito).Where(t => t.origen == codigo).Select(t => t.destino).Distinct(StringComparer.Ordinal)];

    /// <summary>Reglas cuyo código de entrada es éste.</summary>
    static List<string> TramosHacia(string circuito, string codigo) =>
        [.. Tramos(circuito).Where(t => t.destino == codigo).Select(t => t.origen).Distinct(StringComparer.Ordinal)];

    /// <summary>
    /// Each segment is upper-cased and split at its first "-&gt;". A segment without an arrow, or
    /// starting with one, is skipped. The origin must be exactly three characters, and a longer
    /// destination is cut to its first three. For example, "abc-&gt;defgh" yields ("ABC", "DEF"),
    /// while "ab-&gt;def" yields nothing.
    /// </summary>
    static IEnumerable<(string origen, string destino)> Tramos(string circuito)
    {
        foreach (string tramo in circuito.Split(';', StringSplitOptions.RemoveEmptyEntries))
        {
            string t = tramo.Trim().ToUpperInvariant();
            int i = t.IndexOf("->", StringComparison.Ordinal);
            if (i <= 0) continue;

            string origen = t[..i].Trim();
            string destino = t[(i + 2)..].Trim();
            if (origen.Length == 3 && destino.Length >= 3)
                yield return (origen, destino[..3]);
        }
    }

    static void Avisar(ComprobanteTipoRadiografiaDTO dto)
    {
        if (dto.TablaInconsistente)
            dto.Avisos.Add($"La tabla declarada es {dto.TablaDeclarada ?? "(vacía)"} pero hay filas en " +
                           string.Join(" y ", dto.FilasPorTabla.Select(f => $"{f.Key} ({f.Value})")) +
                           ". Mientras esté así, una acción sobre esas filas puede caer sobre otro comprobante.");

        // The same class rule as the inventory: a sales or purchase type with no linked talonario.
        if (dto.Tipo is 1 or 2 && dto.Talonarios.Count == 0)
            dto.Avisos.Add("No tiene ningún talonario vinculado: no puede emitir.");

        if (dto.LibroIva == 1 && dto.EsPresupuesto)
            dto.Avisos.Add("Está marcado como presupuesto y a la vez entra al Libro IVA. Es contradictorio.");
        // This fires only for class 1 types with AfectaSaldo and LibroIva 1. A type with no
        // talonarios at all also triggers it, alongside the warning above.
        if (dto.Tipo == 1 && dto.AfectaSaldo && !dto.Talonarios.Any(t => t.ConCae) && dto.LibroIva == 1)
            dto.Avisos.Add("Es de venta y va al Libro IVA, pero ningún talonario pide CAE.");

        // Only a type missing from both directions is flagged; one that appears as only an origin
        // or only a destination is not.
        if (dto.ContinuaHacia.Count == 0 && dto.VieneDesde.Count == 0)
            dto.Avisos.Add("No figura en el circuito (REGLACOMPR): no se puede continuar ni continuarlo.");
    }

    static void AvisarInventario(ComprobanteInventarioDTO dto)
    {
        if (dto.CircuitoCodigosFaltantes.Count > 0)
            dto.Avisos.Add($"El circuito nombra comprobantes que no existen: {string.Join(", ", dto.CircuitoCodigosFaltantes)}. " +
                           "Esos tramos no enlazan nada.");

        if (dto.TiposSinTalonario.Count > 0)
            dto.Avisos.Add($"{dto.TiposSinTalonario.Count} tipo(s) de venta o compra sin talonario: " +
                           $"{string.Join(", ", dto.TiposSinTalonario.Take(12))}{(dto.TiposSinTalonario.Count > 12 ? "…" : "")}. " +
                           "No pueden emitir.");

        if (dto.TiposMalRotulados.Count > 0)
            dto.Avisos.Add($"Tipos cuya TABLA no coincide con dónde están sus filas: {string.Join(", ", dto.TiposMalRotulados)}. " +
                           "Es el caso que hace que una acción caiga sobre otro comprobante.");

        // Free space is TopeCircuito minus the current length. The warning is skipped for an empty
        // circuit and fires when fewer than 60 characters remain.
        int libre = TopeCircuito - dto.CircuitoLargo;
        if (dto.CircuitoLargo > 0 && libre < 60)
            dto.Avisos.Add($"El circuito usa {dto.CircuitoLargo} de {TopeCircuito} caracteres: quedan {libre}, " +
                           "menos de 7 tramos. Al pasarse se trunca y la última regla queda cortada al medio.");

        // Empty Cajas and Letras tables are reported separately from the circuit and talonario
        // checks.
        if (dto.Cajas == 0)
            dto.Avisos.Add("No hay cajas configuradas: no se puede usar planilla de caja.");
        if (dto.Letras == 0)
            dto.Avisos.Add("La matriz LETRAS está vacía: no se puede resolver la letra de un comprobante.");
    }
}
