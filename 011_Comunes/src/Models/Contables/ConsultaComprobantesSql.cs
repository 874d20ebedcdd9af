/*
 * Two record shapes for one kind of voucher data. EstadoCAEA describes one period and order with
 * its code, date limits and counts of pending and reported items. ComprobanteCAEA describes one
 * voucher under a code. Neither class holds logic.
 */
using System;

namespace Comunes.Models.Contables
{
    public class EstadoCAEA
    {
        public int periodo { get; set; }
        public int orden { get; set; }
        public string caea { get; set; }
        public DateTime fecdesde { get; set; }
        public DateTime fechasta { get; set; }
        public DateTime fectope { get; set; }
        public DateTime fecproceso { get; set; }
        public int pendientes { get; set; }
        public int informados { get; set; }
        public string observa { get; set; }
        public bool SinMov { get; set; }
    }

    /// <summary>
    /// Carries the same periodo, orden and caea fields as EstadoCAEA, together with the voucher's
    /// own number, date, holder, total and state.
    /// </summary>
    public class ComprobanteCAEA
    {
        public int periodo { get; set; }
        public int orden { get; set; }
        public string caea { get; set; }
        public int asient { get; set; }
        public string compro { get; set; }
        public string nrocom { get; set; }
        public DateTime fecha { get; set; }
        public string titula { get; set; }
        public decimal total { get; set; }
        public string observ { get; set; }
        public string estado { get; set; }
        public short tipcom { get; set; }
        public short ptovta { get; set; }
        /// <summary>
        /// Nullable, so a voucher with no lote holds null rather than 0.
        /// </summary>
        public int? lote { get; set; }
    }
}
