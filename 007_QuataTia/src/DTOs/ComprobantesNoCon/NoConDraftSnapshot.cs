/*
 * Captures the editable state of a non-accounting voucher form: header selections, texts, general
 * discount and cart lines, in a form that can be serialized as a draft. Version defaults to 6 and
 * is serialized, so each stored snapshot carries that number. Lists, currency, deposit and cost
 * center default to 1 and Tasa to one, the same starting values as the voucher header.
 */
using System.Text.Json.Serialization;

namespace QuataTia.DTOs.ComprobantesNoCon
{
    public sealed class NoConDraftSnapshot
    {
        public int Version { get; set; } = 6;

        /// <summary>
        /// Left out of JSON while it still holds default(DateTime), so an unset save time is never
        /// written.
        /// </summary>
        [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
        public DateTime SavedAtUtc { get; set; }
        public string CodigoComprobante { get; set; } = string.Empty;
        public int CuentaSeleccionada { get; set; }
        public short VendedorSeleccionado { get; set; }
        public short ListaSeleccionada { get; set; } = 1;
        public short MonedaSeleccionada { get; set; } = 1;
        public DateTime Fecha { get; set; }
        public DateTime? FecVenc { get; set; }
        public short EstadoSeleccionado { get; set; }
        public short DepositoSeleccionado { get; set; } = 1;
        public int TransporteSeleccionado { get; set; }
        public short ChoferSeleccionado { get; set; }
        public short VehiculoSeleccionado { get; set; }
        public string NroDespacho { get; set; } = string.Empty;
        /// <summary>
        /// DomicilioCuenta, Obra, ChoferSeleccionado and VehiculoSeleccionado are non-nullable
        /// here, unlike the nullable header fields, so an unset value is stored as 0.
        /// </summary>
        public int DomicilioCuenta { get; set; }
        public int Obra { get; set; }
        public decimal Tasa { get; set; } = decimal.One;
        public string Atencion { get; set; } = string.Empty;
        public string Obsolmedornes { get; set; } = string.Empty;
        public short CencosSeleccionado { get; set; } = 1;
        public string Texto1 { get; set; } = string.Empty;
        public string Texto2 { get; set; } = string.Empty;
        public decimal Canti1 { get; set; }
        public decimal Canti2 { get; set; }
        public string StrdesGeneral { get; set; } = string.Empty;
        /// <summary>
        /// DtoPorMonto sits beside both MontoDtoGral and PordesGeneral. This type does not enforce
        /// that only one of them is set.
        /// </summary>
        public bool DtoPorMonto { get; set; }
        public decimal MontoDtoGral { get; set; }
        public decimal PordesGeneral { get; set; }
        /// <summary>
        /// The lines reuse the cart line type, whose JsonIgnore field CantidadMovStock is not kept
        /// when a snapshot is serialized.
        /// </summary>
        public List<LineaCarritoConArticuloDTO> Lineas { get; set; } = new();
        public bool DiscriminaIva { get; set; } = true;
        public string TitulaConsumidorFinal { get; set; } = string.Empty;
        public string NrocomManual { get; set; } = string.Empty;
        public bool OrigenIa { get; set; }
    }
}
