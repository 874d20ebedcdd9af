namespace SabioAPI.Services.Comprobantes;

/// <summary>
/// Identidad de trazabilidad de un asiento en el historial de aplicaciones
/// (ConsultaComprobantesAccionesService): la tabla de la fila, el asiento base (Nbase1) y su contra
/// (Nbase2), las tablas de uno y otro lado y el número del comprobante.
/// </summary>
internal sealed class IdentidadContable
{
    public string Tabla { get; init; } = string.Empty;
    public string TablaOrigen { get; init; } = string.Empty;
    public string TablaDestino { get; init; } = string.Empty;

    /// <summary>'*' cuando el asiento no tiene contra: se lee desde el lado de origen.</summary>
    public char Informatiny { get; init; }

    public int? Nbase1 { get; init; }
    public int? Nbase2 { get; init; }

    /// <summary>Los dígitos del número del comprobante; null si no tiene.</summary>
    public decimal? Nrocom { get; init; }

    public static IdentidadContable Desde(string? tabla, string? tablaDestino, int? nbase1, int? nbase2, string? nrocom)
    {
        var origen = (tabla ?? string.Empty).Trim().ToUpperInvariant();
        var digitos = new string((nrocom ?? string.Empty).Where(char.IsDigit).ToArray());
        return new IdentidadContable
        {
            Tabla = origen,
            TablaOrigen = origen,
            TablaDestino = string.IsNullOrWhiteSpace(tablaDestino) ? origen : tablaDestino.Trim().ToUpperInvariant(),
            Informatiny = nbase2 is > 0 ? ' ' : '*',
            Nbase1 = nbase1,
            Nbase2 = nbase2,
            Nrocom = decimal.TryParse(digitos, out var n) ? n : null
        };
    }

    /// <summary>
    /// Lo que el vínculo descontó del renglón: el importe del vínculo hasta el del renglón, con el
    /// signo del vínculo (vínculo 3 sobre un renglón de 5 da 3; vínculo 8 sobre 5 da 5).
    /// </summary>
    public static decimal CalcularImporteDescontado(decimal importeVinculo, decimal importeRenglon)
        => Math.Sign(importeVinculo) * Math.Min(Math.Abs(importeVinculo), Math.Abs(importeRenglon));

    /// <summary>La referencia del libro de stock como número interno; null si no es un número positivo.</summary>
    public static int? NormalizarClaveStock(decimal? clave)
        => clave is > 0 and <= int.MaxValue ? (int)clave.Value : null;
}
