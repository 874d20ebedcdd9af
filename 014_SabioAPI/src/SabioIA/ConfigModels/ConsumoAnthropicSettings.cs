using System.ComponentModel;
using System.Text.Json.Serialization;

namespace SabioAPI.SabioIA.ConfigModels;

/// <summary>
/// El panel de consumo de IA por cliente (sólo la empresa de Sabio): la Admin API key de la
/// organización de Anthropic y cada cuánto se vuelve a leer.
/// </summary>
public class ConsumoAnthropicSettings
{
    [Description("Admin API key de la organización de Anthropic (sk-ant-admin...). NO se devuelve en REST.")]
    [JsonIgnore]
    public string? AdminApiKey { get; set; }

    [Description("Cada cuántos minutos se vuelve a leer el consumo del panel. 0: el valor por defecto.")]
    public int MinutosEntreLecturas { get; set; }
}
