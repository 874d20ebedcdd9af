/*
 * Flat product record mapped one-to-one to JSON keys. Every property has a JsonPropertyName equal
 * to its own upper-case name, so the wire key stays fixed even if a serializer naming policy such
 * as camelCase is configured. The type has no logic. It mixes string, int, short, long, decimal,
 * DateTime, bool and one nullable int property, and those types decide how missing or null JSON
 * values behave.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.Productos;

public class ProductoDTO
{
    /// <summary>
    /// String properties have no initializer, so any string key absent from the JSON leaves the
    /// property null rather than empty. Code reading them must allow for null.
    /// </summary>
    [JsonPropertyName("CODART")] public string CODART { get; set; }
    [JsonPropertyName("DESCRI")] public string DESCRI { get; set; }
    /// <summary>
    /// Non-nullable value types such as this int default to 0 when the key is absent. An explicit
    /// JSON null for them makes System.Text.Json throw during deserialization.
    /// </summary>
    [JsonPropertyName("RUBRO")] public int RUBRO { get; set; }
    [JsonPropertyName("NOMRUB")] public string NOMRUB { get; set; }
    [JsonPropertyName("SUBRUB")] public int SUBRUB { get; set; }
    [JsonPropertyName("NOMSUB")] public string NOMSUB { get; set; }
    [JsonPropertyName("MARCA")] public int MARCA { get; set; }
    [JsonPropertyName("NOMMAR")] public string NOMMAR { get; set; }
    [JsonPropertyName("MODELO")] public int MODELO { get; set; }
    [JsonPropertyName("NOMMOD")] public string NOMMOD { get; set; }
    [JsonPropertyName("UBICAC")] public int UBICAC { get; set; }
    [JsonPropertyName("NOMUBI")] public string NOMUBI { get; set; }
    /// <summary>
    /// Decimal properties like this one read JSON numbers without binary rounding. A number sent as
    /// a quoted string is rejected under default serializer options.
    /// </summary>
    [JsonPropertyName("STKEGR")] public decimal STKEGR { get; set; }
    [JsonPropertyName("STKING")] public decimal STKING { get; set; }
    [JsonPropertyName("STKREA")] public decimal STKREA { get; set; }
    [JsonPropertyName("STKFIS")] public decimal STKFIS { get; set; }
    [JsonPropertyName("STKDIS")] public decimal STKDIS { get; set; }
    [JsonPropertyName("STKVIR")] public decimal STKVIR { get; set; }
    [JsonPropertyName("STOCKS")] public decimal STOCKS { get; set; }
    [JsonPropertyName("MUESTK")] public int MUESTK { get; set; }
    [JsonPropertyName("MONTO")] public decimal MONTO { get; set; }
    [JsonPropertyName("MONTOFINAL")] public decimal MONTOFINAL { get; set; }
    [JsonPropertyName("PRELIS")] public decimal PRELIS { get; set; }
    [JsonPropertyName("PRECIO")] public decimal PRECIO { get; set; }
    [JsonPropertyName("PREIVA")] public decimal PREIVA { get; set; }
    [JsonPropertyName("PVP")] public decimal PVP { get; set; }
    [JsonPropertyName("PRECIOSINIVA")] public decimal PRECIOSINIVA { get; set; }
    [JsonPropertyName("PRECIOCONIVA")] public decimal PRECIOCONIVA { get; set; }
    [JsonPropertyName("IVA")] public decimal IVA { get; set; }
    [JsonPropertyName("BONI")] public decimal BONI { get; set; }
    [JsonPropertyName("BENEFI")] public decimal BENEFI { get; set; }
    [JsonPropertyName("DESCUE")] public decimal DESCUE { get; set; }
    [JsonPropertyName("NOMDES")] public string NOMDES { get; set; }
    [JsonPropertyName("COLORDES")] public string COLORDES { get; set; }
    [JsonPropertyName("STRDES")] public string STRDES { get; set; }
    [JsonPropertyName("MINIMOS")] public string MINIMOS { get; set; }
    [JsonPropertyName("FUSIONADO")] public decimal FUSIONADO { get; set; }
    [JsonPropertyName("STRNOFUS")] public string STRNOFUS { get; set; }
    [JsonPropertyName("TIPPRO")] public int TIPPRO { get; set; }
    [JsonPropertyName("NOMTIP")] public string NOMTIP { get; set; }
    [JsonPropertyName("CODBAR")] public string CODBAR { get; set; }
    [JsonPropertyName("CODABR")] public string CODABR { get; set; }
    [JsonPropertyName("OBSERV")] public string OBSERV { get; set; }
    /// <summary>
    /// EN_LIQUI is a short, so a JSON value above 32767 or below -32768 fails deserialization
    /// instead of wrapping.
    /// </summary>
    [JsonPropertyName("EN_LIQUI")] public short EN_LIQUI { get; set; }
    [JsonPropertyName("PERFIL")] public int PERFIL { get; set; }
    [JsonPropertyName("UNIDAD")] public int UNIDAD { get; set; }
    /// <summary>
    /// A missing FECALT key leaves DateTime.MinValue. The JSON text must be in a format
    /// System.Text.Json accepts, such as ISO 8601, or deserialization fails.
    /// </summary>
    [JsonPropertyName("FECALT")] public DateTime FECALT { get; set; }
    [JsonPropertyName("TIPMOV")] public int TIPMOV { get; set; }
    [JsonPropertyName("MONEDA")] public int MONEDA { get; set; }
    [JsonPropertyName("COSREP")] public decimal COSREP { get; set; }
    [JsonPropertyName("PORUTI")] public decimal PORUTI { get; set; }
    [JsonPropertyName("STRUTI")] public string STRUTI { get; set; }
    [JsonPropertyName("NIVMIN")] public int NIVMIN { get; set; }
    [JsonPropertyName("NIVREP")] public int NIVREP { get; set; }
    [JsonPropertyName("NIVOPT")] public int NIVOPT { get; set; }
    [JsonPropertyName("PULIST")] public string PULIST { get; set; }
    [JsonPropertyName("GTACOM")] public int GTACOM { get; set; }
    [JsonPropertyName("GTAVTA")] public int GTAVTA { get; set; }
    [JsonPropertyName("VTA30D")] public int VTA30D { get; set; }
    [JsonPropertyName("UNIMED")] public string UNIMED { get; set; }
    [JsonPropertyName("PRESEN")] public string PRESEN { get; set; }
    [JsonPropertyName("DISING")] public int DISING { get; set; }
    [JsonPropertyName("KG")] public decimal KG { get; set; }
    [JsonPropertyName("WOOID")] public int WOOID { get; set; }
    [JsonPropertyName("NUMIMG")] public int NUMIMG { get; set; }
    /// <summary>
    /// NUMIMG_SIZE is the only long here, so it accepts values beyond the int range used by NUMIMG.
    /// </summary>
    [JsonPropertyName("NUMIMG_SIZE")] public long NUMIMG_SIZE { get; set; }
    [JsonPropertyName("CADENATRM")] public string CADENATRM { get; set; }
    [JsonPropertyName("NIVEL_DESTACADO")] public int NIVEL_DESTACADO { get; set; }
    [JsonPropertyName("TOOLTIP_TITLE_TEXT")] public string TOOLTIP_TITLE_TEXT { get; set; }
    [JsonPropertyName("MONODROGA")] public string MONODROGA { get; set; }
    /// <summary>
    /// UNIVTA is the only nullable number, so a JSON null or a missing key stays distinguishable
    /// from a real 0.
    /// </summary>
    [JsonPropertyName("UNIVTA")] public int? UNIVTA { get; set; }
    /// <summary>
    /// Defaults to false when the key is absent.
    /// </summary>
    [JsonPropertyName("COINCIDENCIA_EXACTA")] public bool COINCIDENCIA_EXACTA { get; set; }
}
