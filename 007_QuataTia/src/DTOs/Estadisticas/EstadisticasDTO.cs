/*
 * Plain data shapes for statistics: monthly totals, figures per client type, a global dashboard
 * snapshot, and a request that describes a dynamic query by entity, fields, filters, groupings,
 * aggregations, order and limit. They hold no logic. String properties default to empty so they
 * are never null after construction, while the optional parts of the request are nullable.
 */
using System.Collections.Generic;

namespace QuataTia.DTOs.Estadisticas
{
    public class EstadisticaMensualDTO
    {
        public int Mes { get; set; }
        public string NombreMes { get; set; } = string.Empty;
        public int Anio { get; set; }
        public int CantidadPedidos { get; set; }
        public decimal MontoTotal { get; set; }
    }

    public class EstadisticasClientesDTO
    {
        public string TipoCliente { get; set; } = string.Empty;
        public int Cantidad { get; set; }
        public decimal MontoPromedio { get; set; }
        /// <summary>
        /// FrecuenciaCompra is the only nullable figure in this class, so a consumer must handle a
        /// missing value.
        /// </summary>
        public decimal? FrecuenciaCompra { get; set; }
        public decimal MontoTotal { get; set; }
        public decimal PorcentajeDelTotal { get; set; }
    }

    public class EstadisticasDinamicaRequestDTO
    {
        public string Entidad { get; set; } = string.Empty;
        /// <summary>
        /// Campos, Filtros, Agrupaciones and Agregaciones are all nullable lists, so both null and
        /// an empty list can arrive and must be checked.
        /// </summary>
        public List<string>? Campos { get; set; }
        public List<FiltroDTO>? Filtros { get; set; }
        public List<AgrupacionDTO>? Agrupaciones { get; set; }
        public List<AgregacionDTO>? Agregaciones { get; set; }
        public OrdenDTO? Orden { get; set; }
        /// <summary>
        /// Limite is nullable, so null leaves the limit unset.
        /// </summary>
        public int? Limite { get; set; }
    }

    public class AgrupacionDTO
    {
        public string Campo { get; set; } = string.Empty;
        public string? Alias { get; set; }
        public string? Funcion { get; set; }
    }

    public class AgregacionDTO
    {
        public string Funcion { get; set; } = string.Empty;
        public string? Campo { get; set; }
        /// <summary>
        /// Campo may be null while Alias defaults to empty, so an aggregation can lack a field but
        /// always has an alias string.
        /// </summary>
        public string Alias { get; set; } = string.Empty;
    }

    public class EstadisticasGlobalesDTO
    {
        public int PedidosHoy { get; set; }
        public decimal MontoHoy { get; set; }
        public int PedidosMes { get; set; }
        public decimal MontoMes { get; set; }
        public int PedidosMesPasado { get; set; }
        public decimal MontoMesPasado { get; set; }
        public int Pedidos12Meses { get; set; }
        public decimal Monto12Meses { get; set; }
        public int ClientesActivos { get; set; }
        public decimal TicketPromedio { get; set; }
        public List<RankingClienteDTO>? RankingClientes { get; set; }
    }

}
