using System;
using System.Collections.Generic;
using System.Linq;
using QuataTia.DTOs.CobrosPagos;

namespace QuataTia.Tools
{
    // ═════════ DTOs y recargos de la cobranza ═════════
    // Se recalculan de las reglas de descuento de cobranza con la fecha de recibo.
    public static class CobPagDtosRecargosCalc
    {
        public readonly record struct Linea(decimal Descuento, decimal Recargo);

        /// <summary>
        /// Regla que corresponde a un comprobante: <c>Compro</c> contiene <paramref name="comproDestino"/>
        /// (substring, ignorando mayúsculas) y los días caen en el rango o antes de <c>DiasDesde</c>; se queda
        /// con la de menor <c>DiasDesde</c>. <c>null</c> si ninguna entra.
        /// </summary>
        public static DescuentoCobranzaReglaDTO ElegirRegla(
            IEnumerable<DescuentoCobranzaReglaDTO> reglas,
            string? comproDestino,
            DateTime fechaComprobante,
            DateTime fechaVencimiento,
            DateTime fechaRecibo)
        {
            // A blank or whitespace-only document type matches no rule, instead of matching every
            // rule through an empty substring.
            var dest = (comproDestino ?? string.Empty).Trim();
            if (string.IsNullOrEmpty(dest))
                return null;

            // Only calendar dates count. A receipt on the document's own day gives 0, and one on
            // the next day gives 1.
            int dias = (fechaRecibo.Date - fechaComprobante.Date).Days;
            // Negative when paid before the due date. For example, 3 days early gives -3.
            int diasVen = (fechaRecibo.Date - fechaVencimiento.Date).Days;

            // Each rule uses either the due-date count or the issue-date count, according to
            // TomaFecVen.
            return reglas
                .Where(r => !string.IsNullOrWhiteSpace(r.Compro) && r.Compro.Contains(dest, StringComparison.OrdinalIgnoreCase))
                .Select(r => { int d = r.TomaFecVen ? diasVen : dias; return (r, ok: (d >= r.DiasDesde && d <= r.DiasHasta) || d < r.DiasDesde); })
                .Where(x => x.ok)
                .OrderBy(x => x.r.DiasDesde)
                .Select(x => x.r)
                .FirstOrDefault();
        }

        /// <summary>
        /// Descuento/recargo de una línea: aplica sólo si la regla entra y <c>aplica</c> ≠ 0.
        /// <br/>• toma neto: <c>aplica</c> se ve como (neto × <c>aplica</c>/<c>monto</c>) redondeado a 2.
        /// <br/>• importe: <c>aplica − aplica × (1 − %/100)</c> redondeado 2; va a descuento o a recargo según la regla.
        /// </summary>
        public static Linea CalcularLinea(IEnumerable<DescuentoCobranzaReglaDTO> reglas, string? comproDestino, DateTime fechaComprobante, DateTime fechaVencimiento, DateTime fechaRecibo, decimal aplica, decimal monto, decimal neto)
        {
            if (aplica == 0m)
                return default;

            var r = ElegirRegla(reglas, comproDestino, fechaComprobante, fechaVencimiento, fechaRecibo);
            if (r is null)
                return default;

            var pct = r.Porcentaje;
            var aplicaCalc = aplica;
            // With monto = 0 the proportion is skipped and aplica is used unchanged, which avoids
            // a division by zero.
            if (r.TomaNeto && monto != 0m)
                aplicaCalc = Math.Round(neto * (aplica / monto), 2);

            // This reduces to aplicaCalc × pct / 100. For example, 200 at 5 % gives 10.00.
            var recargo = Math.Round(aplicaCalc - (aplicaCalc - aplicaCalc * (pct / 100m)), 2);
            // The same amount fills the discount or the surcharge, never both.
            return r.EsDescuento ? new Linea(recargo, 0m) : new Linea(0m, recargo);
        }

        /// <summary>Fecha de vencimiento a usar en el cálculo: la dada si se muestra, si no la fecha por defecto.</summary>
        public static DateTime FechaVenParaCalculo(DateTime? fecVen, bool muestraFecVen) =>
            muestraFecVen && fecVen is not null ? fecVen.Value : default;

        /// <summary>Suma descuento+recargo de varias líneas, redondeando 2.</summary>
        public static Linea Sumar(IEnumerable<Linea> lineas)
        {
            // Lines are added unrounded and rounded once at the end, so the total can differ from
            // a sum of rounded lines.
            decimal d = 0m, r = 0m;
            foreach (var l in lineas)
            {
                d += l.Descuento;
                r += l.Recargo;
            }
            return new Linea(Math.Round(d, 2), Math.Round(r, 2));
        }
    }
}
