/*
 * Holds several report views for one week, where Semana is a DateTime. The views are rows by boca,
 * day, form, form and day, and boca and faena, plus plant rows and production. Every list starts
 * empty, so an unfilled view is an empty collection.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Faenas.Pedidos;

public class PedidoInformeResponseDTO : ResponseModelDTO
{
    public List<short> DiasFaena { get; set; } = new();
    public List<FaenaOrigenHuecoDTO> OrigenesPendientes { get; set; } = new();
    public List<string> PlantaColumnasFaena { get; set; } = new();
    public List<PedidoInformeFilaDTO> PlantaPorCalidad { get; set; } = new();
    public List<PedidoInformeProduccionDTO> PlantaProduccion { get; set; } = new();
    public List<PedidoInformeFilaDTO> PorBoca { get; set; } = new();
    public List<PedidoInformeFilaDTO> PorBocaFaena { get; set; } = new();
    public List<PedidoInformeFilaDTO> PorDia { get; set; } = new();
    public List<PedidoInformeFilaDTO> PorForma { get; set; } = new();
    public List<PedidoInformeFilaDTO> PorFormaDia { get; set; } = new();
    /// <summary>
    /// PorFormaFaena nests PedidoInformeFilaDTO rows inside PedidoInformeFaenaGrupoDTO groups,
    /// while the other Por lists are flat rows.
    /// </summary>
    public List<PedidoInformeFaenaGrupoDTO> PorFormaFaena { get; set; } = new();
    public DateTime Semana { get; set; }
}
