/*
 * Criteria for a voucher query, each with a DisplayName label. The class holds no logic; its
 * initial values decide what an untouched filter selects. Integer criteria start at 0, text
 * criteria start as empty strings, and the date range starts at the last 30 days ending when the
 * object is built.
 */
using System;
using System.ComponentModel;

namespace Comunes.Models.Cuentas
{
    public class ComprobantesFilter
    {
        /// <summary>
        /// The integer criteria have no initializer, so each starts at 0 until it is set.
        /// </summary>
        [DisplayName("Cuenta")]
        public int Cliente { get; set; }
        [DisplayName("Estado")]
        public int Estado { get; set; }
        [DisplayName("Tipo Comprobante")]
        public int TipoComprobante { get; set; }
        [DisplayName("Unidad de Negocio")]
        public int UnidadNegocio { get; set; }
        [DisplayName("Número de Asiento")]
        public int NumeroAsiento { get; set; }
        [DisplayName("Vendedor")]
        public int Vendedor { get; set; }
        [DisplayName("Centro de Costo")]
        public int CentroCosto { get; set; }
        [DisplayName("Forma de Pago")]
        public int FormaPago { get; set; }
        [DisplayName("Moneda")]
        public int Moneda { get; set; }
        [DisplayName("Sucursal")]
        public int Sucursal { get; set; }
        [DisplayName("Provincia")]
        public int Provincia { get; set; }
        [DisplayName("Actividad")]
        public int Actividad { get; set; }
        [DisplayName("Categoría")]
        public int Categoria { get; set; }
        [DisplayName("Transporte")]
        public int Transporte { get; set; }
        [DisplayName("Chofer")]
        public int Chofer { get; set; }
        [DisplayName("Vehículo")]
        public int Vehiculo { get; set; }
        [DisplayName("Vendedor pertenencia")]
        public int VendedorPertenencia { get; set; }
        [DisplayName("Desde")]
        public DateTime Desde { get; set; } = DateTime.Now.AddDays(-30);
        [DisplayName("Hasta")]
        public DateTime Hasta { get; set; } = DateTime.Now;
        /// <summary>
        /// The text criteria start as string.Empty rather than null, so reading them never meets
        /// null on a new instance.
        /// </summary>
        [DisplayName("Comprobante")]
        public string Comprobante { get; set; } = string.Empty;
        [DisplayName("Letra")]
        public string Letra { get; set; } = string.Empty;
        [DisplayName("Punto de Venta")]
        public string PuntoVenta { get; set; } = string.Empty;
        [DisplayName("Número")]
        public string Numero { get; set; } = string.Empty;
        [DisplayName("Artículo")]
        public string Articulo { get; set; } = string.Empty;
        /// <summary>
        /// The label Observación belongs to the Obsolmedorn property.
        /// </summary>
        [DisplayName("Observación")]
        public string Obsolmedorn { get; set; } = string.Empty;

    }
}
