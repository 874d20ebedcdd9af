/*
 * Auto-property data classes with no logic, describing partners, products, price lists, delivery
 * documents, orders and settlements for an integration. Nullable types (decimal?, int?, DateTime?,
 * TimeSpan?) let a value be absent instead of defaulting to zero. ZBAPI_LIQ_MASIVA groups several
 * ORDER_* wrappers, and each wrapper keeps its rows in a list property named item. Most of those
 * rows carry NRO_PED_EXT, and item-level rows also carry ITM_NUMBER. No list property has an
 * initializer, so each list stays null until assigned.
 */
using System;
using System.Collections.Generic;

namespace MelvaZa.Integraciones
{
    /// <summary>
    /// Numero is a long while Codigo is text; the two booleans read as false when left unset.
    /// </summary>
    public class Asociado
    {
        public long Numero { get; set; }
        public string Codigo { get; set; }
        public string Nombre { get; set; }
        public bool Consignados { get; set; }
        public bool casaCentral { get; set; }
    }

    /// <summary>
    /// Codigo is a non-nullable int, so an unset product code reads as 0, while most other numeric
    /// fields are nullable.
    /// </summary>
    public class Producto
    {
        public int Codigo { get; set; }
        public string Descripcion { get; set; }
        public decimal? Alicuota { get; set; }
        public int? Consignado { get; set; }
        public string UnidadFc { get; set; }
        public DateTime? Fecha { get; set; }
        /// <summary>
        /// The time is kept apart from Fecha as a TimeSpan?, whereas RemitoProducto.hora holds time
        /// as a string.
        /// </summary>
        public TimeSpan? Hora { get; set; }
        public decimal? Merma { get; set; }
        public string CodigoGtin { get; set; }
        public int? Negocio { get; set; }
        public string CodigoAfipLsp { get; set; }
        public decimal? PesoStandard { get; set; }
        public string CodigoRec { get; set; }
        public string Estado { get; set; }

    }

    /// <summary>
    /// Groups ListaPrecio rows under one Socio and IdLista.
    /// </summary>
    public class Precio
    {
        public int Socio { get; set; }
        public int IdLista { get; set; }
        public string Descripcion { get; set; }
        public List<ListaPrecio> ListaPrecios { get; set; }
    }

    /// <summary>
    /// Precio and Vigencia are non-nullable and read as 0 and DateTime.MinValue when unset;
    /// Comision and Bonificacion can be null.
    /// </summary>
    public class ListaPrecio
    {
        public int Producto { get; set; }
        public string Nombre { get; set; }
        public decimal Precio { get; set; }
        public decimal? Comision { get; set; }
        public decimal? Bonificacion { get; set; }
        public DateTime Vigencia { get; set; }
        public string Estado { get; set; }

    }

    /// <summary>
    /// ptovta and numero repeat the fields of the parent Remito, and idlinea tells the lines apart;
    /// precio and fecha can be null.
    /// </summary>
    public class RemitoProducto
    {
        public int ptovta { get; set; }
        public int numero { get; set; }
        public int idlinea { get; set; }
        public int producto { get; set; }
        public string nombre { get; set; }
        public decimal cantidad { get; set; }
        public decimal? precio { get; set; }
        public DateTime? fecha { get; set; }
        public string hora { get; set; }
        public string Estado { get; set; }
    }

    /// <summary>
    /// asociado is a long, the same type as Asociado.Numero.
    /// </summary>
    public class Remito
    {
        public int ptovta { get; set; }
        public int numero { get; set; }
        public DateTime fecha { get; set; }
        public long asociado { get; set; }
        public string codigo { get; set; }
        public List<RemitoProducto> remitoProductos { get; set; }
    }

    /// <summary>
    /// A flat record: document fields (Compro, Nrocom, Fecha, Fecven) sit next to article fields
    /// (Cantid, Codart, Descri, Iva, Unidad) in one class.
    /// </summary>
    public class Pedido
    {
        public int Esnlp { get; set; }
        public int Negocio { get; set; }
        public string Compro { get; set; }
        public string Nrocom { get; set; }
        public DateTime Fecha { get; set; }
        public DateTime Fecven { get; set; }
        public decimal Cantid { get; set; }
        public string Codart { get; set; }
        public string Descri { get; set; }
        public decimal Iva { get; set; }
        public string Unidad { get; set; }
        public string Observ { get; set; }
    }

    /// <summary>
    /// A flat record that mixes document totals (the lp_ fields, Cae, VencCae, date range) with
    /// per-product fields (Producto through Bonificacion). Both lp_alicuota and Alicuota are
    /// present.
    /// </summary>
    public class Liquidacion
    {
        public int EsNLP { get; set; }
        public int Negocio { get; set; }
        public int Liqpro { get; set; }
        public DateTime FechaLiq { get; set; }
        public string NroCpte { get; set; }
        public string Obsolmedornes { get; set; }
        public decimal lp_subtotal { get; set; }
        public decimal lp_imp_comision { get; set; }
        public decimal lp_retencion { get; set; }
        public decimal lp_total { get; set; }
        public decimal lp_alicuota { get; set; }
        public decimal lp_iva { get; set; }
        public string Cae { get; set; }
        public DateTime VencCae { get; set; }
        public DateTime FecDesde { get; set; }
        public DateTime FecHasta { get; set; }
        public DateTime FecTicket { get; set; }
        public string Producto { get; set; }
        public string Descripcion { get; set; }
        public decimal Alicuota { get; set; }
        public string Medida { get; set; }
        public decimal Cantidad { get; set; }
        public decimal Precio { get; set; }
        public decimal Comision { get; set; }
        public decimal Bonificacion { get; set; }
        public string NroCom { get; set; }
        public string NroRem { get; set; }

    }

    public class PercepcionLiquidacion
    {
        public int ASIENTO { get; set; }
        public decimal MONTO_PERCEPCION { get; set; }
        public string CODIGO_SAP { get; set; }
        public int TIPO { get; set; }

    }

    /// <summary>
    /// Each property holds one section wrapper; every wrapper has to be assigned separately before
    /// use.
    /// </summary>
    public class ZBAPI_LIQ_MASIVA
    {
        public ORDER_HEADER ORDER_HEADER { get; set; }
        public ORDER_ITEMS_IN ORDER_ITEMS_IN { get; set; }
        public ORDER_PARTNERS ORDER_PARTNERS { get; set; }
        public ORDER_SCHEDULES_IN ORDER_SCHEDULES_IN { get; set; }
        public ORDER_SCHEDULES_INX ORDER_SCHEDULES_INX { get; set; }
        public ORDER_CONDITIONS_IN ORDER_CONDITIONS_IN { get; set; }
        public ORDER_CONDITIONS_INX ORDER_CONDITIONS_INX { get; set; }
    }
    
    public class ORDER_HEADER
    {
        public List<ItemOrderHeader> item { get; set; }
    }

    public class ItemOrderHeader
    {
        public string NRO_PED_EXT { get; set; }
        public string DOC_TYPE { get; set; }
        public string SALES_ORG { get; set; }
        public string DISTR_CHAN { get; set; }
        public string DIVISION { get; set; }
        /// <summary>
        /// PURCH_DATE is a typed DateTime, unlike the string dates in ItemOrderSchedulesInx.
        /// </summary>
        public DateTime PURCH_DATE { get; set; }
        public string PURCH_NO_C { get; set; }
    }
    
    public class ORDER_ITEMS_IN
    {
        public List<ItemOrderItemsIn> item { get; set; }
    }

    public class ItemOrderItemsIn
    {
        public string NRO_PED_EXT { get; set; }
        public string ITM_NUMBER { get; set; }
        public string MATERIAL { get; set; }
        public string PLANT { get; set; }
        /// <summary>
        /// The quantity is a decimal and its unit is a separate string in TARGET_QU.
        /// </summary>
        public decimal TARGET_QTY { get; set; }
        public string TARGET_QU { get; set; }
        public string ITEM_CATEG { get; set; }
        public string REMITOS { get; set; }
    }

    public class ORDER_PARTNERS
    {
        public List<ItemOrderPartners> item { get; set; }
    }

    public class ItemOrderPartners
    {
        public string NRO_PED_EXT { get; set; }
        public string PARTN_ROLE { get; set; }
        public string PARTN_NUMB { get; set; }
        public string ITM_NUMBER { get; set; }
        public string ADDRESS { get; set; }
    }

    public class ORDER_SCHEDULES_IN
    {
        public List<ItemOrderSchedulesIn> item { get; set; }
    }

    /// <summary>
    /// Rows are identified by NRO_PED_EXT, ITM_NUMBER and SCHED_LINE together.
    /// </summary>
    public class ItemOrderSchedulesIn
    {
        public string NRO_PED_EXT { get; set; }
        public string ITM_NUMBER { get; set; }
        public string SCHED_LINE { get; set; }
        public DateTime REQ_DATE { get; set; }
        public decimal REQ_QTY { get; set; }
    }

    public class ORDER_SCHEDULES_INX
    {
        public List<ItemOrderSchedulesInx> item { get; set; }
    }

    /// <summary>
    /// Repeats the fields of ItemOrderSchedulesIn, but every one is a string, REQ_DATE and REQ_QTY
    /// included, with UPDATEFLAG added.
    /// </summary>
    public class ItemOrderSchedulesInx
    {
        public string NRO_PED_EXT { get; set; }
        public string UPDATEFLAG { get; set; }
        public string ITM_NUMBER { get; set; }
        public string SCHED_LINE { get; set; }
        public string REQ_DATE { get; set; }
        public string REQ_QTY { get; set; }
    }

    public class ORDER_TEXT
    {
        public List<ItemOrderText> item { get; set; }
    }

    public class ItemOrderText
    {
        public string NRO_PED_EXT { get; set; }
        public string TEXT_ID { get; set; }
        public string TEXT_LINE { get; set; }

    }

    public class ORDER_CONDITIONS_IN
    {
        public List<OrdersConditionsInItem> item { get; set; }
    }
    
}
