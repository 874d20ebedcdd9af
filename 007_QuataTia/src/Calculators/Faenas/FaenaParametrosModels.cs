/*
 * Holds the slaughter-costing parameters and the JSON helpers that read and write them. All the
 * helpers share one case-insensitive options object. On blank, null or malformed JSON the readers
 * return empty objects instead of throwing. CosteoFaenaCalculator uses FletePrimarioTotal,
 * TarifaCuarteo and BaseCuarteo.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace QuataTia.Calculators.Faenas;

    /// <summary>
    /// Forma de los campos JSON del bloque "Parámetros" del costeo de faena.
    /// </summary>
    public class FaenaParametrosCosteoDTO
    {
        public int Numero { get; set; }
        public string ModoCompra { get; set; } = "R";
        public DateTime VigenteDesde { get; set; }
        public decimal FleteBase { get; set; }
        public decimal FleteKm { get; set; }
        public decimal Kilometros { get; set; }
        public decimal TarifaCuarteo { get; set; }
        /// <summary>
        /// In the calculator, any value other than "M" means per kilo.
        /// </summary>
        public string BaseCuarteo { get; set; } = "K";
        public decimal TipoCambio { get; set; }
        public List<FaenaTramoTipificacionDTO> TramosTipificacion { get; set; } = new();
        public FaenaCompraPieDTO CompraPie { get; set; } = new();
        public FaenaManoObraDTO ManoObra { get; set; } = new();
        public string? Obsolmedornes { get; set; }

        /// <summary>
        /// For example, a base of 5000 plus 20 per km over 150 km gives 8000.
        /// </summary>
        public decimal FletePrimarioTotal => FleteBase + (FleteKm * Kilometros);

        public decimal TarifaManoObra(string nivel)
        {
            // Any level other than N1, N2 or N3, including null, gets a rate of 0.
            return nivel switch
            {
                "N1" => ManoObra.Anatomico,
                "N2" => ManoObra.Porcionado,
                "N3" => ManoObra.Feteado,
                _ => 0m,
            };
        }

        /// <summary>
        /// All read and write helpers here share this instance, so changing it affects every
        /// caller.
        /// </summary>
        public static readonly JsonSerializerOptions JsonOpciones = new() { PropertyNameCaseInsensitive = true };

        /// <summary>Lee la lista de tramos de tipificación desde un valor JSON;
        /// acepta tanto el array como el objeto {"rangos": [...]}.</summary>
        public static List<FaenaTramoTipificacionDTO> LeerTramos(string? json)
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new List<FaenaTramoTipificacionDTO>();
            }

            try
            {
                // Trimming lets leading whitespace still reveal a leading '[' for array input.
                var valor = json.Trim();
                if (valor.StartsWith('['))
                {
                    return JsonSerializer.Deserialize<List<FaenaTramoTipificacionDTO>>(valor, JsonOpciones)
                        ?? new List<FaenaTramoTipificacionDTO>();
                }

                // Any other shape is parsed here; an object without an exact, case-sensitive
                // "rangos" key, or a non-object root, yields an empty list.
                using var doc = JsonDocument.Parse(valor);
                if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("rangos", out var rangos))
                {
                    return JsonSerializer.Deserialize<List<FaenaTramoTipificacionDTO>>(rangos.GetRawText(), JsonOpciones)
                        ?? new List<FaenaTramoTipificacionDTO>();
                }

                return new List<FaenaTramoTipificacionDTO>();
            }
            catch (JsonException)
            {
                // Malformed JSON, or a "rangos" value that is not an array, ends here; other
                // exception types still propagate.
                return new List<FaenaTramoTipificacionDTO>();
            }
        }

        public static T LeerObjeto<T>(string? json) where T : new()
        {
            if (string.IsNullOrWhiteSpace(json))
            {
                return new T();
            }

            try
            {
                // A JSON null literal deserializes to null and is also replaced by a new T.
                return JsonSerializer.Deserialize<T>(json, JsonOpciones) ?? new T();
            }
            catch (JsonException)
            {
                return new T();
            }
        }

        /// <summary>
        /// Nested DTOs write their JsonPropertyName names; other properties keep their C# names.
        /// </summary>
        public static string Escribir<T>(T valor) => JsonSerializer.Serialize(valor, JsonOpciones);
    }

    public class FaenaTramoTipificacionDTO
    {
        /// <summary>
        /// A null limit marks the open-ended top bracket, which PrecioPorTipificacion sorts last
        /// and uses as the fallback.
        /// </summary>
        [JsonPropertyName("hastaKg")]
        public decimal? HastaKg { get; set; }

        [JsonPropertyName("precioNt")]
        public decimal PrecioNovillito { get; set; }

        [JsonPropertyName("precioVq")]
        public decimal PrecioVaquillona { get; set; }
    }

    public class FaenaCompraPieDTO
    {
        [JsonPropertyName("precioKgVivo")]
        public decimal PrecioKgVivo { get; set; }

        [JsonPropertyName("desbastePc")]
        public decimal DesbastePorcentaje { get; set; }

        [JsonPropertyName("comisionPc")]
        public decimal ComisionPorcentaje { get; set; }
    }

    public class FaenaManoObraDTO
    {
        [JsonPropertyName("n1")]
        public decimal Anatomico { get; set; }

        [JsonPropertyName("n2")]
        public decimal Porcionado { get; set; }

        [JsonPropertyName("n3")]
        public decimal Feteado { get; set; }
    }
