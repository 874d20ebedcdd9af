/*
 * Activity entry with a Momento timestamp and a separate SinHora flag; Detalle, Pedido and
 * Referencia are nullable and may be absent.
 */
namespace QuataTia.DTOs.BuhoV2;

/// <summary>Un evento del historial del depósito (LOGS).</summary>
public class ActividadItemBuhoDTO
{
    public int Numero { get; set; }
    public DateTime Momento { get; set; }
    public bool SinHora { get; set; }
    public string Categoria { get; set; } = string.Empty;
    public string Tipo { get; set; } = string.Empty;
    public string Titulo { get; set; } = string.Empty;
    public string? Detalle { get; set; }
    public string Usuario { get; set; } = string.Empty;
    public int? Pedido { get; set; }
    public string? Referencia { get; set; }
}
