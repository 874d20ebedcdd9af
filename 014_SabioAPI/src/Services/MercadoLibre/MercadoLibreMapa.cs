using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace SabioAPI.Services.MercadoLibre;

/// <summary>
/// Pieza cacheada de una publicación de Mercado Libre: la relación entre un artículo
/// del ERP y su publicación, sin depender del título.
/// </summary>
public sealed class MercadoLibreItemMapa
{
    public string Id { get; set; } = string.Empty;
    public string Titulo { get; set; } = string.Empty;
    /// <summary>
    /// Compared as plain text against the previous value to report status changes.
    /// </summary>
    public string Estado { get; set; } = string.Empty;   //active | paused | closed | under_review

    /// <summary>
    /// Sub-estados de Mercado Libre: out_of_stock, paused_by_seller,
    /// waiting_for_patch, warning, held, forbidden...
    /// </summary>
    public List<string> SubEstados { get; set; } = new();
    public decimal? Precio { get; set; }
    public decimal? PrecioOriginal { get; set; }
    public int Stock { get; set; }
    public int Vendidas { get; set; }
    public string? Sku { get; set; }
    public string? Gtin { get; set; }
    public string? Categoria { get; set; }
    public string? Tipo { get; set; }    //gold_special, gold_pro...
    public string? Logistica { get; set; }
    public bool EnvioGratis { get; set; }
    public bool Catalogo { get; set; }
    public bool UserProduct { get; set; }
    public string? Familia { get; set; }
    public string? Foto { get; set; }
    public string? Link { get; set; }

    /// <summary>
    /// Las campañas a las que está adherida la publicación.
    /// </summary>
    public List<string> Campanias { get; set; } = new();
    public List<MercadoLibreVarianteMapa> Variantes { get; set; } = new();

    public decimal? Cargo { get; set; }
    public decimal? CargoDePrecio { get; set; }

    /// <summary>
    /// El último precio enviado desde el ERP: sirve para detectar un cambio de precio
    /// hecho a mano en Mercado Libre.
    /// </summary>
    public decimal? PrecioEnviado { get; set; }
    public DateTime? UltimoEnvio { get; set; }

    public string? Competencia { get; set; }

    public decimal? PrecioParaGanar { get; set; }

    public DateTime? Actualizada { get; set; }
}

public sealed class MercadoLibreVarianteMapa
{
    public long Id { get; set; }
    public string? Sku { get; set; }
    public string? Gtin { get; set; }
    public int Stock { get; set; }
    public decimal? Precio { get; set; }
    public int Vendidas { get; set; }

    /// <summary>
    /// Talla: S. Color: Negro
    /// </summary>
    public string Combinacion { get; set; } = string.Empty;

    /// <summary>Los atributos de la combinación (attribute_combinations), para volver a mandarlos tal cual.</summary>
    public List<MercadoLibreAtributoMapa> Atributos { get; set; } = new();
}

/// <summary>Un atributo de la combinación de una variante: el atributo, el id de su valor y el valor.</summary>
public sealed class MercadoLibreAtributoMapa
{
    public string? Atributo { get; set; }
    public string? Id { get; set; }
    public string? Valor { get; set; }
}

public sealed class MercadoLibreMapaCuenta
{
    public long Vendedor { get; set; }
    /// <summary>
    /// Keys are listing ids compared ignoring case, matching the id deduplication used when reading
    /// the account.
    /// </summary>
    public Dictionary<string, MercadoLibreItemMapa> Items { get; set; } = new(StringComparer.OrdinalIgnoreCase);
    public DateTime? LeidaEl { get; set; }
}
