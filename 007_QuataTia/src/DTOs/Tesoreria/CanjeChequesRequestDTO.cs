/*
 * Groups a cheque exchange request: the Numints list, the cash, new cheque and transfer lines, and
 * a difference account and amount; every list starts empty rather than null.
 */
namespace QuataTia.DTOs.Tesoreria;

/// <summary>Solicitud de canje de cheques (payload tipado).</summary>
public class CanjeChequesRequestDTO
{
    public int TurnoDestino { get; set; }

    public bool EsPresup { get; set; }

    public DateTime Fecha { get; set; }

    public string? Concepto { get; set; }

    public List<int> Numints { get; set; } = [];

    public List<CanjeEfectivoLineaDTO> Efectivo { get; set; } = [];

    public List<CanjeChequeNuevoLineaDTO> ChequesNuevos { get; set; } = [];

    public List<CanjeTransferenciaLineaDTO> Transferencias { get; set; } = [];

    public string? CuentaDiferencia { get; set; }

    public decimal MontoDiferencia { get; set; }
}
