using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Tiendanube
{
    /// <summary>
    /// Qué tienda está conectada a este Sabio.
    /// </summary>
    public class TiendanubeTiendaDTO
    {
        /// <summary>
        /// Id is the store's 64-bit id; ConectadaEl is always set while a store is connected.
        /// </summary>
        public long Id { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string? Url { get; set; }
        public string? UrlAdmin { get; set; }
        public string? Plan { get; set; }
        public string? Pais { get; set; }
        public string? Moneda { get; set; }
        public string? Mail { get; set; }
        /// <summary>
        /// Permisos is kept as a single string, not a list.
        /// </summary>
        public string? Permisos { get; set; }
        public DateTime ConectadaEl { get; set; }
        public string? ConectadaPor { get; set; }
    }

    /// <summary>
    /// Estado del canal de avisos a tiempo real.
    /// </summary>
    public class TiendanubeAvisosDTO
    {
        /// <summary>El dominio al que apuntan los avisos.</summary>
        public string? Direccion { get; set; }
        /// <summary>
        /// PorLaCentral tells whether the notices go through the central relay; CentralConectada
        /// only matters when it is true.
        /// </summary>
        public bool PorLaCentral { get; set; }
        /// <summary>Null si no se sabe.</summary>
        public bool? CentralConectada { get; set; }
        /// <summary>
        /// Anotados below Necesarios means some subscriptions are missing.
        /// </summary>
        public int Anotados { get; set; }
        /// <summary>Suscripciones que deberían estar.</summary>
        public int Necesarios { get; set; }
        public string? Problema { get; set; }
        public DateTime? UltimoAviso { get; set; }
        /// <summary>
        /// Trabajo todavía sin hacer porque llegó más rápido de lo que se estaba atendiendo.
        /// </summary>
        public int EnCola { get; set; }
        /// <summary>
        /// The rate values are null when they are not known.
        /// </summary>
        public int? RitmoLibre { get; set; }
        public int? RitmoTope { get; set; }
    }

    /// <summary>
    /// Estado de la conexión con la tienda de Tiendanube.
    /// </summary>
    public class TiendanubeEstadoDTO : ResponseModelDTO
    {
        /// <summary>
        /// Tienda and Avisos can be null when no store is connected.
        /// </summary>
        public TiendanubeEstado Estado { get; set; }
        public TiendanubeTiendaDTO? Tienda { get; set; }
        public TiendanubeAvisosDTO? Avisos { get; set; }
        /// <summary>
        /// MovimientosHoy and ErroresHoy count today only.
        /// </summary>
        public int MovimientosHoy { get; set; }
        public int ErroresHoy { get; set; }
        /// <summary>Trabajo en curso; la tarjeta lo muestra mientras hay trabajo.</summary>
        public TiendanubeTrabajoDTO? Trabajo { get; set; }
        /// <summary>
        /// PedidosConProblema counts orders that need attention.
        /// </summary>
        public int PedidosConProblema { get; set; }
    }
}
