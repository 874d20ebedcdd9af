/*
 * Task and restocking shapes. TareasBuhoDTO groups tasks into one optional current task and two
 * lists, stamped with Generado. A task may embed a suggested restock. ReposicionesBuhoDTO lists
 * suggestions on their own. The request types take a restock or report a shortage, and
 * FaltanteBuhoDTO answers with the prepared quantity and an optional movement voucher.
 */
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.BuhoV2
{
    public class TareasBuhoDTO : ResponseModelDTO
    {
        /// <summary>
        /// Nullable, so there may be no current task, while both lists start empty.
        /// </summary>
        public TareaBuhoDTO? Ahora { get; set; }
        public List<TareaBuhoDTO> EnElCamino { get; set; } = new();
        public List<TareaBuhoDTO> Despues { get; set; } = new();
        public DateTime Generado { get; set; }
    }

    public class TareaBuhoDTO
    {
        public string Tipo { get; set; } = string.Empty;
        public int? Pedido { get; set; }
        public string Titulo { get; set; } = string.Empty;
        public string Detalle { get; set; } = string.Empty;
        public string? UbicacionCodigo { get; set; }
        public int Hilo { get; set; }
        public string Motivo { get; set; } = string.Empty;
        public string Boton { get; set; } = string.Empty;
        /// <summary>
        /// Null for tasks that are not restocks.
        /// </summary>
        public ReposicionSugeridaBuhoDTO? Reposicion { get; set; }
    }

    public class ReposicionesBuhoDTO : ResponseModelDTO
    {
        public List<ReposicionSugeridaBuhoDTO> Reposiciones { get; set; } = new();
    }

    public class ReposicionSugeridaBuhoDTO
    {
        public string Codigo { get; set; } = string.Empty;
        public string Descri { get; set; } = string.Empty;
        /// <summary>
        /// The destination appears both as the string DestinoCodigo and as the int
        /// DestinoUbicacion; ReposicionTomarBuhoRequest uses the int.
        /// </summary>
        public string DestinoCodigo { get; set; } = string.Empty;
        public int DestinoUbicacion { get; set; }
        public int DestinoHilo { get; set; }
        public decimal StockDestino { get; set; }
        public decimal Demanda { get; set; }
        /// <summary>
        /// Nullable, unlike UbicacionBuhoDTO.Capacidad, so a suggestion can have no known capacity.
        /// </summary>
        public decimal? Capacidad { get; set; }
        /// <summary>
        /// Nullable, so a suggestion may have no origin location; OrigenDisponible stays 0 by
        /// default.
        /// </summary>
        public string? OrigenCodigo { get; set; }
        public decimal OrigenDisponible { get; set; }
        public decimal Cantidad { get; set; }
        /// <summary>
        /// Nullable int, so a suggestion can have no pack size.
        /// </summary>
        public int? Pack { get; set; }
        public string Urgencia { get; set; } = string.Empty;
        public string? PrimerPedido { get; set; }
        public int Pedidos { get; set; }
        /// <summary>
        /// Null when nobody has the restock in progress.
        /// </summary>
        public string? EnCursoPor { get; set; }
    }

    public class ReposicionTomarBuhoRequest
    {
        public string Codigo { get; set; } = string.Empty;
        public int Destino { get; set; }                        // Ubicacion.Numero
    }

    public class FaltanteBuhoRequest
    {
        /// <summary>
        /// Optional, as in the movement requests.
        /// </summary>
        public string? IdempotencyKey { get; set; }
        public string Accion { get; set; } = string.Empty;
        public decimal Leida { get; set; }
        public List<int> Seriales { get; set; } = new();
        /// <summary>
        /// Origen is optional, and CantidadOrigen defaults to 0 when no origin is given.
        /// </summary>
        public string? Origen { get; set; }
        public decimal CantidadOrigen { get; set; }
    }

    public class FaltanteBuhoDTO : ResponseModelDTO
    {
        public decimal Preparada { get; set; }
        /// <summary>
        /// Nullable, so an answer may carry no voucher.
        /// </summary>
        public ComprobanteBuhoDTO? Movimiento { get; set; }
    }
}
