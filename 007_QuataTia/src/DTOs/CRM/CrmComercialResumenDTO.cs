/*
 * Shapes the data for three views: the commercial summary, the sales funnel board and the sale
 * view of a ticket. A summary holds open and overdue totals plus counts broken down by status and
 * by responsible. A funnel holds its stages, each with the small cards of its tickets. A sale view
 * lists stages in that same stage shape and adds a quote with its lines, a collection object and
 * invoice flags.
 */
using System;
using System.Collections.Generic;

namespace QuataTia.DTOs.CRM
{
    public class CrmComercialResumenDTO
    {
        public int Abiertas { get; set; }
        public int Vencidas { get; set; }
        /// <summary>
        /// Each entry gives, for one status identified by Numero and Nombre, how many items it has
        /// and how many of those are overdue.
        /// </summary>
        public List<CrmComercialConteoDTO> PorEstado { get; set; } = new();
        public List<CrmComercialConteoDTO> PorResponsable { get; set; } = new();
    }

    public class CrmEmbudoDTO
    {
        public int Tipo { get; set; }
        public List<CrmEmbudoEtapaDTO> Etapas { get; set; } = new();
        public List<CrmOpcionDTO> Agentes { get; set; } = new();
        public List<string> Origenes { get; set; } = new();
        public decimal Abierto { get; set; }
        public decimal Ganado { get; set; }
        public decimal Total { get; set; }
    }

    /// <summary>Lo mínimo para armar una tarjeta; el detalle se pide aparte al abrirla.</summary>
    public class CrmEmbudoTarjetaDTO
    {
        public int Numero { get; set; }
        public string Titulo { get; set; } = string.Empty;
        public string? Empresa { get; set; }
        public string Contacto { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to the same key as CrmCanalClave.Manual. CrmCanalClave.DeTicket returns that
        /// key for an unrecognized channel, and CrmCanalClave.Nombre shows it as "A mano".
        /// </summary>
        public string Canal { get; set; } = "manual";
        public string? Origen { get; set; }
        /// <summary>
        /// Nullable here, unlike the stage's Importe, so a card can carry no amount at all.
        /// </summary>
        public decimal? Importe { get; set; }
        public string? Agente { get; set; }
        public DateTime? Alta { get; set; }
        public DateTime? UltimoMovimiento { get; set; }
    }

    public class CrmEmbudoEtapaDTO
    {
        public int Numero { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public bool Cierre { get; set; }
        public decimal Importe { get; set; }
        public List<CrmEmbudoTarjetaDTO> Tickets { get; set; } = new();
    }

    public class CrmMoverEtapaDTO
    {
        /// <summary>
        /// The number of the stage to move to. Because it is a plain int, a body that omits it
        /// arrives as zero.
        /// </summary>
        public int Etapa { get; set; }
    }

    public class CrmVentaTicketDTO
    {
        public bool EsVenta { get; set; }
        public int Etapa { get; set; }
        /// <summary>
        /// Reuses the funnel stage shape, so each entry can also carry cards in its Tickets list.
        /// </summary>
        public List<CrmEmbudoEtapaDTO> Etapas { get; set; } = new();
        public string EtapaNombre { get; set; } = string.Empty;
        public bool Cerrada { get; set; }
        public bool Cobrada { get; set; }
        public string Titulo { get; set; } = string.Empty;
        public string CuentaNombre { get; set; } = string.Empty;
        public int Cuenta { get; set; }
        public decimal? Importe { get; set; }
        public CrmVentaPresupuestoDTO? Presupuesto { get; set; }
        public CrmCobroDTO? Cobro { get; set; }
        public string? Factura { get; set; }
        public bool FacturaSola { get; set; }
        public bool ConMercadoPago { get; set; }
        public string? NoCotiza { get; set; }
        public bool ConFactura { get; set; }
    }

    public class CrmVentaPresupuestoDTO
    {
        public string Comprobante { get; set; } = string.Empty;
        public DateTime? Fecha { get; set; }
        public decimal Total { get; set; }
        public List<CrmVentaRenglonDTO> Renglones { get; set; } = new();
    }

    public class CrmVentaRenglonDTO
    {
        public string Descripcion { get; set; } = string.Empty;
        public decimal Cantidad { get; set; }
        public decimal Importe { get; set; }
    }
}
