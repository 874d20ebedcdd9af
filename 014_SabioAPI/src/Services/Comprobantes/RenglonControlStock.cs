namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Renglón que se controla contra el stock antes de grabar: artículo, descripción, cantidad y
/// comprobante de origen (el stock que ya reservó el origen no se cuenta dos veces).
/// </summary>
public sealed record RenglonControlStock(string Codart, string Descri, decimal Cantid, string? Origen)
{
    /// <summary>Renglón no contable: el origen es el número interno del comprobante (0 sin origen).</summary>
    public RenglonControlStock(string codart, string descri, decimal cantid, int ctrcom)
        : this(codart, descri, cantid, ctrcom == 0 ? null : ctrcom.ToString()) { }
}
