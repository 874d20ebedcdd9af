using Microsoft.Extensions.Configuration;

namespace SabioAPI.Configuration;

/// <summary>
/// Límite máximo de documentos que devuelve Typesense en la búsqueda del catálogo.
/// Se lee de Settings:SabioIA:Typesense:CatalogSearchTopK.
/// </summary>
public static class TypesenseCatalogSearchOptions
{
    /// <summary>Clave de configuración para sobrescribir los documentos máximos por consulta.</summary>
    public const string ConfigKey = "Settings:SabioIA:Typesense:CatalogSearchTopK";

    /// <summary>Valor por defecto cuando no se configura la clave anterior.</summary>
    public const int DefaultTopK = 1000;

    /// <summary>Tope duro de documentos devueltos por búsqueda.</summary>
    public const int MaxTopK = 1000;

    /// <summary>
    /// Resuelve el límite de resultados de Typesense en la búsqueda del catálogo.
    /// </summary>
    public static int GetCatalogSearchTopK(IConfiguration configuration)
    {
        // A missing key yields DefaultTopK. A value that cannot convert to int makes the binder
        // throw instead of falling back.
        var raw = configuration.GetValue(ConfigKey, DefaultTopK);
        // For example, 0 becomes 1 and 5000 becomes 1000. Because the default equals the cap, the
        // key can only lower the limit.
        return Math.Clamp(raw, 1, MaxTopK);
    }
}
