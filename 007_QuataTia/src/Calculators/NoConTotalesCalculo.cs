namespace QuataTia.Calculators;

/// <summary>
/// Totales <strong>sin</strong> ajustes sobre NC/ND: suma secuencial de subtotales (ARMAR / ultimoEvento = 0)
/// y acumulación como en historial de totales (principal || nc con regla).
/// </summary>
public sealed class NoConTotalesCalculo
{
    /// <summary>
    /// Amounts for tax rates 1 and 2; the gross-taxed block is their sum.
    /// </summary>
    public decimal Neto1 { get; set; }
    public decimal Neto2 { get; set; }
    public decimal Nograb { get; set; }
    public decimal Iva1 { get; set; }
    public decimal Iva2 { get; set; }
    public decimal Alicu1 { get; set; }
    public decimal Alicu2 { get; set; }
    public decimal Descue { get; set; }
    public decimal Impint { get; set; }
    public decimal Total { get; set; }

    /// <summary>
    /// Counts the lines, while CantidadArticulos sums their quantities.
    /// </summary>
    public int CantidadLineas { get; set; }

    /// <summary>Suma de cantidades de todas las líneas (una fila por línea del comprobante).</summary>
    public decimal CantidadArticulos { get; set; }

    /// <summary>Neto alícuota 1 + alícuota 2 (bloque gravado en la pantalla).</summary>
    public decimal NetoGravado => Neto1 + Neto2;
}
