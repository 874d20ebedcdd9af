using System.ComponentModel;
using System.Text.Json.Serialization;
using RalbeTia.Sdk.Configuration;

namespace SabioAPI.SabioIA.ConfigModels;

/// <summary>
/// Lo que una empresa pisa de "Settings:SabioIA" (bajo Empresas:{alias}); lo lee IaEmpresaConfig
/// y los topes de CupoIa. Lo vacío (o 0) cae al servidor.
/// </summary>
public class IaEmpresaSettings
{
    [Description("Clave de OpenAI de la empresa (sk-...): con ella gasta la empresa, no Sabio. Cifrada (enc:...) si vino de la configuración remota.")]
    [JsonIgnore]
    public string? OpenAIApiKey { get; set; }

    [Description("Lo que la empresa pisa del agente: Agents:AnthropicApiKey, Agents:XaiApiKey, Agents:Modelos (Agente, Auxiliar) y Agents:Presupuestos (MaxTokens, CupoMensualUsd, CupoMensualUsdPorUsuario).")]
    public RalbeTiaOptions? Agents { get; set; }
}
