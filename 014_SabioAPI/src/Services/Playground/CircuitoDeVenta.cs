namespace SabioAPI.Services.Playground;

/// <summary>
/// Un circuito de venta del relevamiento: el texto con que lo contó el cliente y las familias de
/// sus pasos (COT, PED, REM, FAC), null si no se reconoce entero. Con remito, el stock lo mueve el
/// remito; sin él, la factura.
/// </summary>
public sealed record CircuitoDeVenta(string Texto, List<string>? Familias)
{
    public bool ConRemito => Familias?.Contains("REM") == true;
}
