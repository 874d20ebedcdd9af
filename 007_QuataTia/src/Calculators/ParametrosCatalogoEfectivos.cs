namespace QuataTia.Calculators;

/// <summary>
/// Parámetros de catálogo/totales tras aplicar la regla por categoría de cliente
/// (<c>LlamadaIndividual.ObtenerReglaXCategoria</c>). Sin regla para la categoría, los
/// efectivos coinciden con los defaults.
///
/// Formato de la regla (<c>LST_DE_ARTICULO_X_CATEGAS_CLTE</c>):
/// <c>"idCategoria:lista:comprobante:deposito:valuacion[:nroma];..."</c>.
/// </summary>
public sealed class ParametrosCatalogoEfectivos
{
    /// <summary>
    /// Holds the values in force after the category rule; each field falls back to the caller's
    /// default when the rule leaves it out or it is invalid.
    /// </summary>
    public short Lista { get; init; }
    public string Compro { get; init; } = "PW2";
    /// <summary>
    /// This may be null when neither the default nor the rule supplies a depot.
    /// </summary>
    public short? Deposito { get; init; }
    public short Valuac { get; init; }

    /// <summary>
    /// <c>true</c> solo cuando la regla aporta un depósito (campo 4 con valor mayor a 0).
    /// </summary>
    public bool DepositoForzadoPorRegla { get; init; }

    /// <summary>
    /// N° de reporte (campo 6 de la regla, <c>nroma</c>). <c>null</c> deja al procedimiento con su default.
    /// </summary>
    public string? NroReporte { get; init; }
}
