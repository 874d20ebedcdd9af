/*
 * Holds the query text, paging values and filter flags for an article search. If the caller sets
 * no paging, it asks for page 1 with 20 items.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.Comprobantes.Buscador;

public sealed class BuscadorArticulosComprobanteRequestDTO
{
    public string Query { get; set; } = string.Empty;
    public int Page { get; set; } = 1;
    public int PageSize { get; set; } = 20;
    public bool EsCompras { get; set; }
    public bool ConMarca { get; set; }
    public bool ConRubros { get; set; }
    public bool ConTipos { get; set; }
    public bool ConStock { get; set; }
    public short Deposito { get; set; }

    /// <summary>
    /// JsonIgnore keeps this property and ValoresDeAtributo out of JSON, so only server code can
    /// set them.
    /// </summary>
    [JsonIgnore]
    public bool SoloWeb { get; set; }

    [JsonIgnore]
    public List<string>? ValoresDeAtributo { get; set; }
}
