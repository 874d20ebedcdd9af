using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Reflection;

using Microsoft.EntityFrameworkCore.Metadata;

namespace SabioAPI.Services.Versiones;

/// <summary>
/// Los nombres en castellano de tablas, campos y origenes de las versiones.
///
/// Lo que no se encuentra aqui sale del nombre legible de la tabla o del campo,
/// o del [Display] del campo si lo tiene.
/// </summary>
public static class VersionesEtiquetas
{
    static readonly Dictionary<string, string> Tablas = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["PRECIOS"]                 = "Precios",
        ["ARTICULOS"]               = "Artículos",
        ["ARTICULOS_X_PROVEEDOR"]   = "Artículos por proveedor",
        ["PRECIOS_X_LISTAPRE"]      = "Precios por lista",
        ["GRUPO_ART"]               = "Composición",
        ["ARTICULOS_APLICACIONES"]  = "Aplicaciones",
        ["FAMILIAS_ARTICULOS"]      = "Familias",
        ["ATRIBUTOS_ARTICULOS"]     = "Atributos",
        ["IMG_ART"]                 = "Imágenes",
        ["CUENTAS"]                 = "Cuentas",
        ["VENDEDORES"]              = "Vendedores",
        ["USECASE"]                 = "Casos de uso y menú",
    };

    // Las columnas de precio tienen su nombre en castellano aqui; priman sobre el [Display].
    static readonly Dictionary<string, string> CamposDePrecio = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["COSREP"] = "Costo de reposición",
        ["PRELIS"] = "Precio de lista",
        ["BONIFI"] = "Bonificación",
        ["PORUTI"] = "Utilidad",
        ["STRBON"] = "Bonificaciones en cascada",
        ["STRUTI"] = "Utilidades en cascada",
        ["PRECIO"] = "Precio",
    };



    public static string Tipo(string tipo)
    {
        var limpio = (tipo ?? "").Trim();

        // Los tipos de la tienda B2B llevan delante el nombre de la tienda.
        if (limpio.StartsWith("B2B_", StringComparison.OrdinalIgnoreCase))
            return "Tienda B2B · " + Legible(limpio[4..]);

        return Tabla(limpio);
    }

    public static string Tabla(string tabla)
    {
        var limpio = (tabla ?? "").Trim();
        return Tablas.TryGetValue(limpio, out var nombre) ? nombre : Legible(limpio);
    }

    public static string Campo(IEntityType entidad, string campo)
    {
        var limpio = (campo ?? "").Trim();

        // Una columna de precio tiene su nombre aunque su [Display] haya quedado viejo:
        // prima el diccionario, por encima de lo que diga el atributo de la columna.
        if (CamposDePrecio.TryGetValue(limpio, out var nombre)) return nombre;

        // This uses the property's [Display] Name only when it is not blank. Otherwise, or when
        // there is no entity, the name comes from the column name itself.
        var del = (entidad == null ? null : VersionesModelo.Propiedad(entidad, limpio))?.PropertyInfo?.GetCustomAttribute<DisplayAttribute>()?.Name;

        return !string.IsNullOrWhiteSpace(del) ? del.Trim() : Legible(limpio);
    }



    /// <summary>Dice de donde salio el cambio. Null si el origen no se reconoce.</summary>
    public static string Origen(string? origen, string? modelo, int? importacion)
    {
        // DIRECTO and any unknown origin return null, so callers must handle the missing label.
        return (origen ?? "").Trim().ToUpperInvariant() switch
        {
            "SELROVIK"  => "con Selrovik",
            "MCP"    => string.IsNullOrWhiteSpace(modelo) ? "por MCP" : "con " + Cliente(modelo!),

            // Con la importacion numerada y sin ella.
            "IMPORTA" => importacion is > 0 ? $"desde la importación {importacion}" : "desde Importaciones",

            _ => null,
        };
    }

    // De un modelo de la familia Claude solo se nombra la familia; los demas van como llegan.
    static string Cliente(string modelo)
    {
        var cliente = modelo.Trim();
        return cliente.StartsWith("Claude", StringComparison.OrdinalIgnoreCase) ? "Claude" : cliente;
    }



    static string Legible(string nombre)
    {
        // An empty name is returned as is, because the first-letter indexing below would fail on
        // it.
        if (nombre.Length == 0) return nombre;

        var espanol = new CultureInfo("es-AR");
        // Underscores become spaces and the text is lowercased with a capital first letter, e.g.
        // "FAMILIAS_ARTICULOS" becomes "Familias articulos".
        var texto   = nombre.Replace('_', ' ').ToLower(espanol);

        return char.ToUpper(texto[0], espanol) + texto[1..];
    }
}
