using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tesoreria;

/// <summary>Filtros del Paso 1 — Lista de cupones (READD00 + READ000D + READ000E).</summary>
public class CuponesLiquidacionFiltrosDTO
{
    public int TurnoCaja { get; set; }

    public short Tarjeta { get; set; }

    /// <summary>
    /// Defaults select state 1 and card type 1 when the caller does not set them.
    /// </summary>
    public short Estado { get; set; } = 1;

    public short TipoTar { get; set; } = 1;
}

/// <summary>Item de cupón realizado para liquidar (Paso 1) — basado en el grid READ000D.</summary>
public class CuponLiquidacionItemDTO
{
    public int Numint { get; set; }

    public DateTime Fecha { get; set; }

    public string? Nrocom { get; set; }

    public string? Autori { get; set; }

    public string? Numtar { get; set; }

    public string? Titula { get; set; }

    public decimal Monto { get; set; }

    /// <summary>
    /// Marks the coupon as selected for settlement in this step.
    /// </summary>
    public bool Aplica { get; set; }

    public short? Tiptar { get; set; }

    public short Numest { get; set; }

    /// <summary>
    /// Card description shown in the grid, never null.
    /// </summary>
    public string Destar { get; set; } = string.Empty;
}
