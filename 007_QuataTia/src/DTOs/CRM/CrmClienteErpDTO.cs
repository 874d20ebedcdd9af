using System;

namespace QuataTia.DTOs.CRM
{
    /// <summary>
    /// Customer account summary for the sales panel.
    /// </summary>
    public class CrmClienteErpDTO
    {
        public decimal Compras12Meses { get; set; }

        /// <summary>
        /// Display label. It can be empty, so use UltimaCompraFecha for date comparisons.
        /// </summary>
        public string? UltimaCompra { get; set; }

        /// <summary>Mismo valor que <see cref="UltimaCompra"/>, para comparar contra hoy
        /// sin volver a parsear el rótulo (que puede venir vacío).</summary>
        public DateTime? UltimaCompraFecha { get; set; }

        public string? CondicionIva { get; set; }

        /// <summary>Anotado tal cual se lo tomaron (puntos, barras y todo),
        /// igual que en el panel del comercial.</summary>
        public string? Cuit { get; set; }
    }
}
