/*
 * Describes a stored document at two levels: a summary, and a detail that inherits every summary
 * field and adds the document's Texto.
 */
using System;

namespace QuataTia.DTOs.CRM
{
    public class CrmDocumentoResumenDTO
    {
        public int Numero { get; set; }

        public int Cuenta { get; set; }

        public string? Nombre { get; set; }

        public int Tipomedia { get; set; }

        public string? NombreTipoMedia { get; set; }

        public short? Interno { get; set; }

        public DateTime? Fechahora { get; set; }

        public int Bytes { get; set; }
    }

    public class CrmDocumentoDetalleDTO : CrmDocumentoResumenDTO
    {
        public string Texto { get; set; } = string.Empty;
    }
}
