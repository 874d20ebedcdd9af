/*
 * Gathers one device's day into a single response: Fecha and Ahora, the device as an
 * EquipoBuhoDTO, time bands in Operarios and Tramos, events in Marcas, per-order rows, an hourly
 * line series and a Semana series. Every list starts empty and Equipo starts as a new object, so
 * none is null by default.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.BuhoV2;

public class DiaEquipoBuhoDTO : ResponseModelDTO
{
    public DateTime Fecha { get; set; }
    public DateTime Ahora { get; set; }
    public EquipoBuhoDTO Equipo { get; set; } = new();
    public List<TramoBuhoDTO> Operarios { get; set; } = new();
    public List<TramoBuhoDTO> Tramos { get; set; } = new();
    public List<EventoEquipoBuhoDTO> Marcas { get; set; } = new();
    public List<PedidoEquipoBuhoDTO> Pedidos { get; set; } = new();
    public List<double> LineasPorHora { get; set; } = new();
    public List<DiaProductividadBuhoDTO> Semana { get; set; } = new();
    /// <summary>
    /// Nullable, unlike the list fields, so an absent rate stays apart from a rate of zero.
    /// </summary>
    public double? RitmoDeposito { get; set; }
}

public class PedidoEquipoBuhoDTO
{
    public int Pedido { get; set; }
    public string Numero { get; set; } = string.Empty;
    public string? Cliente { get; set; }
    public string? Operario { get; set; }
    public DateTime? Tomado { get; set; }
    public DateTime? Hasta { get; set; }
    public string Estado { get; set; } = string.Empty;
    public int Lineas { get; set; }
    public decimal Unidades { get; set; }
    public int SinStock { get; set; }
    public int Salteadas { get; set; }
    /// <summary>
    /// Nullable while the counters above are plain ints, so a row can lack a duration but always
    /// has counts.
    /// </summary>
    public int? Segundos { get; set; }
    public bool QuedaAparte { get; set; }
}
