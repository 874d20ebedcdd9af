/*
 * Builds the configuration for the article editing screen and reads and writes the data behind its
 * tabs: attributes, components, suppliers, price lists, family and internal number. The three
 * public config entry points all go through ObtenerConfigInterno, which resolves a use case, loads
 * its enabled fields and tabs, then filters the grid's fixed columns against the tab map. Readers
 * either open their own context through NewDbContext or use one supplied by the caller, which then
 * owns its disposal, and project no-tracking queries straight into DTOs. Saving attributes appends
 * new rows numbered after the article's highest existing sequence and commits them all with one
 * SaveChangesAsync call.
 */
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Articulos;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

public partial class ArticulosAbmService : ServiceErrorBase, IArticulosAbmService
{
    /// <summary>
    /// The three public variants differ only in whether a use case or a user is passed on; codigo
    /// is not forwarded, and the value StateOnError places in its out argument is what arrives as
    /// currentError.
    /// </summary>
    public Task<ArticuloABMConfigDTO> GetArticuloConfigAsync(string codigo) =>
        ObtenerConfigInterno(null, null, StateOnError(out int err));

    public Task<ArticuloABMConfigDTO> GetArticuloConfigUseCaseAsync(string codigo, string useCaseCodigo) =>
        ObtenerConfigInterno(useCaseCodigo, null, StateOnError(out int err));

    public Task<ArticuloABMConfigDTO> GetArticuloConfigUserAsync(string codigo, string usuario) =>
        ObtenerConfigInterno(null, usuario, StateOnError(out int err));

    /// <summary>
    /// Order matters: the use case is resolved first because both the field and tab lookups are
    /// keyed on it, and the grid must exist before attributes are computed, since they are derived
    /// from cfg.Grilla.ColumnasFijas.
    /// </summary>
    private async Task<ArticuloABMConfigDTO> ObtenerConfigInterno(string? useCaseCodigo, string? usuario, int? currentError)
    {
        using var db = NewDbContext();

        string useCase = await ResolverCasoAsync(db, useCaseCodigo);
        var camposHabilitados = await ObtenerCamposHabilitadosAsync(db, useCase);
        var tabsHabilitados = await ObtenerTabsHabilitadosAsync(db, useCase);

        var cfg = new ArticuloABMConfigDTO
        {
            UseCaseCodigo = useCase,
            Grilla = new ArticuloABMConfigGrillaDTO { OrdenFijo = true },
            CamposHabilitados = camposHabilitados
        };

        cfg.AtributosHabilitados = CalcularAtributosHabilitados(cfg.Grilla.ColumnasFijas, useCase, tabsHabilitados);

        return cfg;
    }

    /// <summary>
    /// A fixed column is kept only when CAMPO_TAB_ATRIBUTO maps it to a tab and that tab is in
    /// tabsHabilitados with value true; a column missing from either map is dropped. The use case's
    /// grid-only extras are then appended in their own order, skipping names already kept, so fixed
    /// columns come first.
    /// </summary>
    private static List<string> CalcularAtributosHabilitados(List<string> columnasFijas, string useCase, Dictionary<string, bool> tabsHabilitados)
    {
        var habilitados = new List<string>();

        foreach (var c in columnasFijas)
            if (CAMPO_TAB_ATRIBUTO.TryGetValue(c, out var tab) && tabsHabilitados.TryGetValue(tab, out var on) && on)
                habilitados.Add(c);

        // Atributos grilla-only que no tienen elemento TAB propio
        if (TABS_GRILLA_ATRIBUTOS.TryGetValue(useCase, out var extra))
            habilitados.AddRange(extra.Where(c => !habilitados.Contains(c)));

        return habilitados;
    }

    #region Config helpers

    /// <summary>
    /// Any non-blank code is returned exactly as given, with no trimming or lookup; null, empty or
    /// whitespace-only input falls back to "arbol".
    /// </summary>
    private async Task<string> ResolverCasoAsync(SabioDbContext.SabioDbContext db, string? useCaseCodigo)
    {
        if (!string.IsNullOrWhiteSpace(useCaseCodigo))
            return useCaseCodigo;

        return "arbol";
    }

    /// <summary>
    /// Fuente de verdad del caso de uso: tipo de elemento TAB ↔ campos del DTO que representa.
    /// Para agregar un campo nuevo: sumarlo al grupo del tab correspondiente.
    /// Todos los tabs habilitados se devuelven en cualquier caso — los que no existan en BD quedan false.
    /// </summary>
    private static readonly Dictionary<string, string[]> TABS_DEL_CASO = new()
    {
        ["arbol"] =
        [
            // Tab principal: campos comunes que aparecen en casi todos los casos
            "contabilidad", "aplicacion_trazables", "fecha", "pedido", "precios", "stock",
            // Tab sub-grilla atributos
            "atributos",
            // Tab Proveedores
            "proveedores",
        ],

        ["grilla"] =
        [
            "contabilidad", "precios", "atributos",
        ],
    };

    // Shared en todos los casos: estos tabs siempre estan disponibles

    private const string TAB_PRINCIPAL = "contabilidad";
    private const string TAB_ATRIBUTOS = "atributos";

    // Todos los tabs habilitados se devuelven al front; el front decide si los muestra
    // (algunos casos como operaciones/egreso esconden el sidebar).
    private Dictionary<string, bool> GetTabsHabilitados(string useCase)
    {
        // The principal tab is placed first and an unknown use case contributes only "atributos".
        // Distinct is required because both case lists also contain "contabilidad", and
        // ToDictionary would throw on the duplicate key; for "grilla" the list contabilidad,
        // contabilidad, precios, atributos becomes three keys. Every value is true, so this method
        // never yields a false entry.
        var habilitados = new List<string> { TAB_PRINCIPAL };
        habilitados.AddRange(TABS_DEL_CASO.TryGetValue(useCase, out var extra) ? extra : ["atributos"]);
        return habilitados.Distinct().ToDictionary(t => t, _ => true);
    }

    /// <summary>Mapping inverso: grupo de tab → campos del DTO habilitados.</summary>
    private static List<string> ObtenerCamposHabilitados(IEnumerable<string> tabsHabilitados)
    {
        // "Credat" is seeded so it is present even when no tab matches; the set removes fields
        // shared by several tabs, tabs without a TAB_CAMPOS entry are skipped, and the resulting
        // order follows HashSet enumeration, not tab order.
        var set = new HashSet<string> { "Credat" };
        foreach (var tab in tabsHabilitados)
            if (TAB_CAMPOS.TryGetValue(tab, out var campos))
                foreach (var c in campos) set.Add(c);
        return [.. set];
    }

    #endregion

    #region Block generar-codigo

    /// <summary>
    /// Passes the group code and cancellation token straight to ProximoCodigoAsync and returns its
    /// result unchanged.
    /// </summary>
    public Task<string> GenerarCodigoAsync(int? grupoCodigo, CancellationToken cancellationToken) =>
        ProximoCodigoAsync(grupoCodigo, cancellationToken);

    #endregion   

    #region Block tab-atributos

    // GET — lee de BD por codigo. Uso: carga inicial de la grilla y consumidores como TramitesEquiposService.
    // Nombre de atributo por defecto cuando no está registrado en Atributos_Tipo.
    private const string TIPO_ATRIBUTO_DEFAULT_NOMBRE = "Nuevo";

    /// <summary>
    /// ToDictionary throws if ObtenerTiposAtributoAsync returns two entries with the same codigo.
    /// </summary>
    public async Task<List<ArticuloABMAtributoEdicionDTO>> ObtenerAtributosAsync(string codigo)
    {
        using var db = NewDbContext();

        var tiposDict = (await ObtenerTiposAtributoAsync()).ToDictionary(t => t.codigo, t => t.nombre);

        // Article codes are trimmed on both sides so padding differences still match; rows come
        // newest first, with Numcor descending breaking ties on the same timestamp, and the casts
        // assume Codtat and Fecha_hora_Alta are not null.
        return await (
            from ata in db.Atributos_Articulos.AsNoTracking()
            where ata.Codart.Trim() == codigo.Trim()
            orderby ata.Fecha_hora_Alta descending, ata.Numcor descending
            select new ArticuloABMAtributoEdicionDTO
            {
                // Each field of this second projection is recomputed by a correlated subquery that
                // re-finds the same attribute row, joins it to Atributos_Opciones on article and
                // option code, and takes the newest match by timestamp and Numcor.
                ArticuloCodigo = codigo,
                TipoAtributoCodigo = (int)ata.Codtat!,
                ValorAtributoCodigo = ata.Codato,
                Fecha_hora_Alta = (DateTime)ata.Fecha_hora_Alta!,
                Obsolmedorn = ata.Obsolmedorn
            })
            .Select(dto => new ArticuloABMAtributoEdicionDTO
            {
                ArticuloCodigo = codigo,
                TipoAtributoCodigo = (int)Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.Join(
                    db.Atributos_Articulos.AsNoTracking().Where(ata => ata.Codart.Trim() == codigo.Trim()
                        && ata.Codtat == dto.TipoAtributoCodigo && ata.Codato == dto.ValorAtributoCodigo && ata.Fecha_hora_Alta == dto.Fecha_hora_Alta),
                    db.Atributos_Opciones.AsNoTracking(),
                    ata => new { ata.Codart, ata.Codato },
                    ato => new { ato.Codart, ato.Codato },
                    (ata, ato) => new { ata, ato })
                    .OrderByDescending(x => x.ata.Fecha_hora_Alta).ThenByDescending(x => x.ata.Numcor)
                    .Select(x => x.ata.Codtat).FirstOrDefault(),
                ValorAtributoCodigo = Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.Join(
                    db.Atributos_Articulos.AsNoTracking().Where(ata => ata.Codart.Trim() == codigo.Trim()
                        && ata.Codtat == dto.TipoAtributoCodigo && ata.Codato == dto.ValorAtributoCodigo && ata.Fecha_hora_Alta == dto.Fecha_hora_Alta),
                    db.Atributos_Opciones.AsNoTracking(),
                    ata => new { ata.Codart, ata.Codato },
                    ato => new { ato.Codart, ato.Codato },
                    (ata, ato) => new { ata, ato })
                    .OrderByDescending(x => x.ata.Fecha_hora_Alta).ThenByDescending(x => x.ata.Numcor)
                    .Select(x => x.ato.Codato).FirstOrDefault(),
                Fecha_hora_Alta = (DateTime)Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.Join(
                    db.Atributos_Articulos.AsNoTracking().Where(ata => ata.Codart.Trim() == codigo.Trim()
                        && ata.Codtat == dto.TipoAtributoCodigo && ata.Codato == dto.ValorAtributoCodigo && ata.Fecha_hora_Alta == dto.Fecha_hora_Alta),
                    db.Atributos_Opciones.AsNoTracking(),
                    ata => new { ata.Codart, ata.Codato },
                    ato => new { ato.Codart, ato.Codato },
                    (ata, ato) => new { ata, ato })
                    .OrderByDescending(x => x.ata.Fecha_hora_Alta).ThenByDescending(x => x.ata.Numcor)
                    .Select(x => x.ata.Fecha_hora_Alta).FirstOrDefault()!,
                Obsolmedorn = Microsoft.EntityFrameworkCore.EntityFrameworkQueryableExtensions.Join(
                    db.Atributos_Articulos.AsNoTracking().Where(ata => ata.Codart.Trim() == codigo.Trim()
                        && ata.Codtat == dto.TipoAtributoCodigo && ata.Codato == dto.ValorAtributoCodigo && ata.Fecha_hora_Alta == dto.Fecha_hora_Alta),
                    db.Atributos_Opciones.AsNoTracking(),
                    ata => new { ata.Codart, ata.Codato },
                    ato => new { ato.Codart, ato.Codato },
                    (ata, ato) => new { ata, ato })
                    .OrderByDescending(x => x.ata.Fecha_hora_Alta).ThenByDescending(x => x.ata.Numcor)
                    .Select(x => x.ata.Obsolmedorn).FirstOrDefault()
            })
            .ToListAsync();
    }

    // SAVE — replace + commit para TODOS los modos via un único endpoint.
    public async Task ActualizarAtributosAsync(string codigo, List<ArticuloABMAtributoEdicionDTO> atributos)
    {
        // A null or empty list returns before any context is opened, so nothing is written.
        if (atributos is null || atributos.Count == 0) return;

        using var db = NewDbContext();

        // The cached lookup is indexed by attribute type code below; a type missing from it throws
        // KeyNotFoundException inside the loop, before SaveChangesAsync, so none of the batch is
        // saved.
        var idsTipoAtributosDict = await ObtenerCacheMultitabla(
            SqlGeneratorService.ModeloColumnas.CacheKeys.IdsTipoAtributos,
            () => (from t in db.Atributos_Tipos join a in db.Cuenta_Atributos on t.Id equals a.Codtbl select t.Codtbl)
                  .FirstAsync());

        // The cast to int? makes Max return null for an article with no rows, which becomes 0, so
        // its first new row gets Numcor 1; with an existing maximum of 4 and two DTOs the new rows
        // get 5 and 6.
        int numcor = await db.Atributos_Articulos.AsNoTracking()
            .Where(a => a.Codart.Trim() == codigo.Trim())
            .Select(a => (int?)a.Numcor).MaxAsync() ?? 0;

        foreach (var dto in atributos)
        {
            // Narrowing to short wraps silently for values outside its range in the default
            // unchecked context.
            var codtat = (short)dto.TipoAtributoCodigo;
            var atributoCuenta = (short)idsTipoAtributosDict[(int)codtat];
            // The string value takes precedence; otherwise the numeric option code is converted to
            // text.
            var valor = dto.ValorAtributoCodigoString ?? dto.ValorAtributoCodigo.ToString();

            // Runs synchronously, one query per DTO, and yields null when no account attribute has
            // that Id.
            var atributoCuentaModel = db.Cuenta_Atributos.FirstOrDefault(a => a.Id == atributoCuenta);

            // Incremented before use, so each row in the batch gets its own number continuing from
            // the maximum read above.
            numcor++;

            // Codart is stored as passed, untrimmed, while reads in this class compare trimmed
            // codes.
            var model = new Atributos_ArticulosModel
            {
                Codart = codigo,
                Codtat = codtat,
                Numcor = (short)numcor,
                Fecha_hora_Alta = DateTime.UtcNow,
                Obsolmedorn = dto.Obsolmedorn,
                Codato = (short)dto.ValorAtributoCodigo
            };

            // The option row is tied to the attribute row through the same article code and
            // Codato.
            var modelOption = new Atributos_OpcionesModel
            {
                Codart = codigo,
                Codato = model.Codato,
            };

            // A value column is filled only when valor parses as an integer and the account
            // attribute exists; otherwise the option row is still added with just its keys.
            // Formula picks the column: "N" Item1, "S" Item2, "L" Item3, anything else including
            // null Item4, so Formula "S" with valor "12" sets Item2 to "12".
            if (int.TryParse(valor, out int codatoInt) && atributoCuentaModel is not null)
            {
                switch (atributoCuentaModel.Formula)
                {
                    case "N":
                        modelOption.Item1 = valor;
                        break;
                    case "S":
                        modelOption.Item2 = valor;
                        break;
                    case "L":
                        modelOption.Item3 = valor;
                        break;
                    default:
                        modelOption.Item4 = valor;
                        break;
                }
            }

            db.Atributos_Articulos.Add(model);

            db.Atributos_Opciones.Add(modelOption);
        }
        // All attribute and option rows for every DTO are committed together in this single call.
        await db.SaveChangesAsync();
    }

    #endregion   

    #region Block tab-componentes

    /// <summary>
    /// Only children that also exist in Articulos are returned, because the join is inner; Padre is
    /// compared to codart without trimming, results are ordered by child code, and null cost, price
    /// or quantity become 0.
    /// </summary>
    private async Task<List<ArticuloABMComponenteEdicionDTO>> ObtenerComponentesAsync(string codart, SabioDbContext.SabioDbContext db)
    {
        return await (
            from ga in db.Grupo_Art.AsNoTracking()
            join ar in db.Articulos.AsNoTracking()
                on ga.Hijo equals ar.Codigo
            where ga.Padre == codart
            orderby ga.Hijo
            select new ArticuloABMComponenteEdicionDTO
            {
                CodArt = ga.Hijo,
                Descri = ar.Descri,
                Cosrep = ar.Cosrep ?? 0,
                Prelis = ar.Prelis ?? 0,
                Cantid = ga.Cantid ?? 0
            })
            .ToListAsync();
    }

    #endregion

    #region Block tab-proveedores

    /// <summary>
    /// The principal supplier (Sip equal to 1) sorts with key 0 and the rest by Suppli;
    /// CodigoProveedor is taken from the trimmed Articulo column and a null Compra becomes 0.
    /// </summary>
    private async Task<List<ArticuloABMProveedorEdicionDTO>> ObtenerProveedoresAsync(string codart, SabioDbContext.SabioDbContext db)
    {
        return await (
            from ap in db.Articulo_Proveed.AsNoTracking()
            where ap.Codart == codart
            orderby ap.Sip == 1 ? 0 : ap.Suppli
            select new ArticuloABMProveedorEdicionDTO
            {
                Principal = ap.Sip == 1,
                Compra = ap.Compra ?? 0,
                CodigoProveedor = ap.Articulo.Trim(),
                UltimaCompra = ap.Fecha_comp
            })
            .ToListAsync();
    }

    /// <summary>
    /// iva is a fraction, so a price of 100 with iva 0.21 gives 121; a null price yields 0 for both
    /// figures and a null list code becomes an empty string.
    /// </summary>
    private async Task<List<ArticuloABMListaEdicionDTO>> ObtenerListaPreciosAsync(string codart, SabioDbContext.SabioDbContext db, decimal iva)
    {
        return await (
            from ap in db.Precio_Articulo.AsNoTracking()
            where ap.Codart == codart
            orderby ap.Lista
            select new ArticuloABMListaEdicionDTO
            {
                CodigoLista = ap.Lista ?? "",
                Precio = ap.Precio ?? 0,
                PrecioConIva = ap.Precio * (1 + iva) ?? 0
            })
            .ToListAsync();
    }

    /// <summary>
    /// An empty list returns early without querying. For each article whose trimmed code is listed,
    /// only the Grupo_Art row with the lowest Padre and its Grupos row are used, and articles
    /// lacking either are left out; Convert.ToInt16 throws OverflowException for group codes
    /// outside the short range.
    /// </summary>
    private async Task<List<ArticuloABMFamiliaEdicionDTO>> ObtenerFamiliaPorArticulosAsync(
        SabioDbContext.SabioDbContext db, List<string> codigos)
    {
        if (codigos.Count == 0) return new List<ArticuloABMFamiliaEdicionDTO>();

        var query = from art in db.Articulos.AsNoTracking()
                    where codigos.Contains(art.Codigo.Trim())
                    from ga in db.Grupo_Art.AsNoTracking().Where(g => g.Hijo == art.Codigo).OrderBy(g => g.Padre).Take(1)
                    from gr in db.Grupos.AsNoTracking().Where(g => g.Codigo == ga.Padre).Take(1)
                    select new { CodigoArt = art.Codigo.Trim(), gr.Codigo, gr.Descri };

        var lista = await query.ToListAsync();

        return lista.Select(item => new ArticuloABMFamiliaEdicionDTO
        {
            Codigo = Convert.ToInt16(item.Codigo),
            Descripcion = item.Descri,
            CodigoArticulo = item.CodigoArt
        }).ToList();
    }

    /// <summary>
    /// Matches the code exactly, without trimming, and returns an empty string both when Ubica1 is
    /// null and when no article is found.
    /// </summary>
    public async Task<string> GetNroInternoAsync(string codigo)
    {
        using var db = NewDbContext();
        return await db.Articulos.AsNoTracking()
            .Where(a => a.Codigo == codigo)
            .Select(a => a.Ubica1 ?? "")
            .FirstOrDefaultAsync() ?? "";
    }

    #endregion
}
