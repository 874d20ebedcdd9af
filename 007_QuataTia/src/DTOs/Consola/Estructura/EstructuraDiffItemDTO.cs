using System.Text.Json.Serialization;

namespace QuataTia.DTOs.Consola.Estructura;

public class EstructuraDiffItemDTO
{
    // Como texto, tal como los escribe /consola/estructura/analizar; /aplicar los lee igual (y también como número).
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public EstructuraAccion Accion { get; set; }
    [JsonConverter(typeof(JsonStringEnumConverter))]
    public EstructuraCategoria Categoria { get; set; }
    public string Detalle { get; set; } = string.Empty;
    public string Objeto { get; set; } = string.Empty;
    public string Script { get; set; } = string.Empty;
}
