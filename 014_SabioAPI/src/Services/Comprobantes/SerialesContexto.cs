using QuataTia.DTOs.Configuration;

namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Snapshot inmutable de los parámetros que necesita la gestión de seriales
/// a partir de la configuración del comprobante, el depósito y la cuenta
/// del detalle actual. Concentra en un solo bundle las decisiones que cada
/// verificación de series necesita, con `SignoStock` ya recortado y las
/// propiedades derivadas `SumaStock` y `AdmiteAlta`.
/// </summary>
public sealed record SerialesContexto(
    bool ConNrosSerie,
    bool ControlarNegativos,
    bool AfectaStock,
    string SignoStock,
    short Tipo,
    short Deposito,
    int Cuenta)
{
    /// <summary>Construye el contexto desde las 3 fuentes típicas: DTO de
    /// config del comprobante, depósito actual y cuenta actual del detalle.</summary>
    public static SerialesContexto Desde(
        ComprobanteConfigDTO config,
        short deposito,
        int cuenta)
        => new(
            ConNrosSerie: config.ConNrosSerie,
            ControlarNegativos: config.ControlarSerialesNegativos,
            AfectaStock: config.AfectaStock,
            SignoStock: (config.SignoStock ?? string.Empty).Trim(),
            Tipo: config.Tipo,
            Deposito: deposito,
            Cuenta: cuenta);

    /// <summary>
    /// Exact match on "+". Desde trims the sign and turns null into empty, so only those give false
    /// there. A record built directly with " +" is not trimmed and also counts as not adding stock.
    /// </summary>
    public bool SumaStock => SignoStock == "+";
    /// <summary>
    /// New serials need all three: serials enabled, Tipo equal to 2, and a "+" sign. AfectaStock is
    /// not consulted here.
    /// </summary>
    public bool AdmiteAlta => ConNrosSerie && Tipo == 2 && SumaStock;
}
