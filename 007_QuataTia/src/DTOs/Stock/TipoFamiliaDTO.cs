/*
 * Family type row whose JSON keys are lowercase while the C# properties are uppercase; the
 * attributes, not the property names, set the keys.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.Stock
{
    public class TipoFamiliaDTO
    {
        [JsonPropertyName("numero")]
        public int NUMERO { get; set; }
        [JsonPropertyName("nombre")]
        public string NOMBRE { get; set; } = string.Empty;
        [JsonPropertyName("bidire")]
        public short BIDIRE { get; set; }
        [JsonPropertyName("sindes")]
        public short SINDES { get; set; }
    }
}
