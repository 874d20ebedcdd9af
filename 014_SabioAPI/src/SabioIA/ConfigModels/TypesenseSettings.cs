/*
 * Holds the settings for the Typesense search index of the catalog: where the server is and its
 * key, which tenants are indexed at startup and how often they are refreshed, and how queries are
 * tuned (candidate cap, infix mode, typo tolerance, per-field weights). TypesenseSettings owns a
 * list of TypesenseSearchField entries for searching and a separate list of field names for
 * faceted filters. Each property has an initializer, so a fresh instance points at a local server
 * with an empty key, no pre-indexed aliases, refresh off and the weights below.
 */
using System.Collections.Generic;
using System.ComponentModel;

namespace SabioAPI.SabioIA.ConfigModels;

public class TypesenseSettings
{
    [Description("URL del servidor Typesense (ej: http://localhost:8108).")]
    public string Url { get; set; } = "http://localhost:8108";

    [Description("API Key del servidor Typesense.")]
    public string ApiKey { get; set; } = string.Empty;

    [Description("Aliases (tenants) que se pre-indexan al arrancar la API. Lista vacía = sin pre-indexación.")]
    public List<string> AliasesPreIndex { get; set; } = new();

    /// <summary>
    /// No initializer, so it starts at 0 and automatic refresh stays off unless it is configured.
    /// </summary>
    [Description("Intervalo de refresco de los índices en minutos (0 = sin refresco automático).")]
    public int RefreshIntervalMinutes { get; set; }

    /// <summary>
    /// Only the candidates Typesense returns enter the SQL filtering, so with the default of 1000 a
    /// match ranked below that position is not among them.
    /// </summary>
    [Description("Tope de candidatos que Typesense devuelve antes del filtrado SQL final en el catálogo.")]
    public int CatalogSearchTopK { get; set; } = 1000;

    [Description("Modo infix de búsqueda Typesense: 'always' | 'fallback' | 'off'. Aplica a campos con Infix=true.")]
    public string InfixMode { get; set; } = "always";

    /// <summary>
    /// Kept as a string and not an int; the default "2" matches the two typos that MinLen2Typo
    /// allows.
    /// </summary>
    [Description("Cantidad de typos permitidos en la búsqueda (string para soportar formato Typesense, ej: '2').")]
    public string NumTypos { get; set; } = "2";

    /// <summary>
    /// With the defaults, a four-letter word qualifies for one typo (4 ≥ 3) but not for two (4 &lt;
    /// 6).
    /// </summary>
    [Description("Longitud mínima de palabra para permitir 1 typo.")]
    public int MinLen1Typo { get; set; } = 3;

    [Description("Longitud mínima de palabra para permitir 2 typos.")]
    public int MinLen2Typo { get; set; } = 6;

    /// <summary>
    /// Default weights run from 10 for codart down to 1, and the three code fields codart, codbar
    /// and codabr are the only ones with Infix on.
    /// </summary>
    [Description("Campos de búsqueda Typesense con su peso (Weight) y modo infix (Infix). El orden importa para el ranking.")]
    public List<TypesenseSearchField> SearchFields { get; set; } = new()
    {
        new TypesenseSearchField { Name = "codart", Weight = 10, Infix = true },
        new TypesenseSearchField { Name = "codbar", Weight = 8, Infix = true },
        new TypesenseSearchField { Name = "codabr", Weight = 8, Infix = true },
        new TypesenseSearchField { Name = "descri", Weight = 7, Infix = false },
        new TypesenseSearchField { Name = "nommar", Weight = 5, Infix = false },
        new TypesenseSearchField { Name = "nomrub", Weight = 4, Infix = false },
        new TypesenseSearchField { Name = "nomsub", Weight = 3, Infix = false },
        new TypesenseSearchField { Name = "nommod", Weight = 3, Infix = false },
        new TypesenseSearchField { Name = "familias", Weight = 2, Infix = false },
        new TypesenseSearchField { Name = "atributos", Weight = 2, Infix = false },
        new TypesenseSearchField { Name = "nomtip", Weight = 1, Infix = false },
        new TypesenseSearchField { Name = "observ", Weight = 1, Infix = false }
    };

    /// <summary>
    /// These names differ from the SearchFields names (for example marca against nommar), so a
    /// field can be filtered on without being searched.
    /// </summary>
    [Description("Campos disponibles como filtro facetado en la UI del catálogo.")]
    public List<string> FilterFields { get; set; } = new()
    {
        "rubro", "subrub", "marca", "modelo", "tippro", "esliqui"
    };
}

/// <summary>
/// One entry of SearchFields; a new instance has an empty Name, Weight 1 and Infix false, the same
/// weight and mode as the lowest defaults.
/// </summary>
public class TypesenseSearchField
{
    [Description("Nombre del campo en la colección Typesense.")]
    public string Name { get; set; } = string.Empty;

    [Description("Peso relativo del campo en el ranking (mayor = más importante).")]
    public int Weight { get; set; } = 1;

    [Description("Si se permite búsqueda infix (substring) en este campo. Útil para códigos como codart, codbar.")]
    public bool Infix { get; set; }
}
