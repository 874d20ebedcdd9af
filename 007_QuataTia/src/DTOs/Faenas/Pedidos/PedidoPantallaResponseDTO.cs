/*
 * Holds the order screen's data: lookups of bocas, qualities, forms and complements, the current
 * PedidoSemanaDTO, per-day maps, and validation output in Advertencias, Errores and FormasError.
 * Most collections start empty, but Boca is nullable and Calendario and Pedido have no
 * initializer, so all three are null until set.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Pedidos;

public class PedidoPantallaResponseDTO : ResponseModelDTO
{
    public List<string> Advertencias { get; set; } = new();
    public PedidoBocaDTO? Boca { get; set; }
    public List<PedidoBocaDTO> Bocas { get; set; } = new();
    public IReadOnlyList<short> Calendario { get; set; }
    public int Calidad { get; set; }
    public List<PedidoCalidadDTO> Calidades { get; set; } = new();
    public List<PedidoComplementoDTO> Complementos { get; set; } = new();
    public List<short> DiasFaena { get; set; } = new();
    public List<string> Errores { get; set; } = new();
    public bool EsAdmin { get; set; }
    public List<PedidoFormaDTO> Formas { get; set; } = new();
    public List<int> FormasError { get; set; } = new();
    /// <summary>
    /// FormasPorDia and MediasPorDia are keyed by a short day. MediasPorDia holds decimals, while
    /// MediasPedidas is an int and TotalMedias is a separate decimal field.
    /// </summary>
    public Dictionary<short, List<int>> FormasPorDia { get; set; } = new();
    public int MediasPedidas { get; set; }
    public Dictionary<short, decimal> MediasPorDia { get; set; } = new();
    public int Minimo { get; set; }
    public int Multiplo { get; set; }
    public List<PedidoDisponibleDTO> Origenes { get; set; } = new();
    public PedidoSemanaDTO Pedido { get; set; }
    public bool PuedeGrabar { get; set; }
    public DateTime Semana { get; set; }
    public bool SemanaAbierta { get; set; }
    public decimal TotalMedias { get; set; }
}
