using QuataTia.DTOs.ComprobantesNoCon;

namespace QuataTia.DTOs.ComprobantesCon
{
    /// <summary>
    /// A draft of the VenCom (invoice) form kept so it can be restored, edited on the sheet and
    /// turned into an order; the VenCom counterpart of NoConDraftSnapshot.
    /// </summary>
    public sealed class VenComDraftSnapshot
    {
        public int Version { get; set; }
        public string CodigoComprobante { get; set; } = string.Empty;
        public int CuentaSeleccionada { get; set; }
        /// <summary>
        /// Account billed when it differs from CuentaSeleccionada; 0 when it is the same.
        /// </summary>
        public int Titular { get; set; }
        public short VendedorSeleccionado { get; set; }
        public short ListaSeleccionada { get; set; } = 1;
        public short MonedaSeleccionada { get; set; } = 1;
        public short DepositoSeleccionado { get; set; } = 1;
        public short Cencos { get; set; }
        public short Forpag { get; set; }
        public DateTime Fecha { get; set; }
        public DateTime? FecVenc { get; set; }
        public decimal Tasa { get; set; } = decimal.One;
        public decimal Pordes { get; set; }
        public string NroDespacho { get; set; } = string.Empty;
        public string Obsolmedornes { get; set; } = string.Empty;
        public string NroComprobanteManual { get; set; } = string.Empty;
        public string Letra { get; set; } = string.Empty;
        /// <summary>
        /// Null keeps what the account's IVA condition says.
        /// </summary>
        public bool? DiscriminaIva { get; set; }
        public List<LineaCarritoConArticuloDTO> Lineas { get; set; } = new();
        public List<VenComDraftSerialesLinea> Seriales { get; set; } = new();
        public List<VenComAplicacionDTO>? Aplicaciones { get; set; }
        /// <summary>
        /// Marks a draft that came from the assistant rather than manual entry.
        /// </summary>
        public bool OrigenIa { get; set; }
    }
}
