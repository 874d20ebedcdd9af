using System;

namespace QuataTia.DTOs.SistemaConfig
{
    /// <summary>Qué tipo de documento de negocio es un comprobante, sin
    /// importar cómo se construya cada pantalla.</summary>
    public enum ComprobanteFamilia
    {
        /// <summary>Movimiento contable con asientos: facturas, recibos, cobros/pagos.</summary>
        Contable,
        /// <summary>Cobro o pago mediante medios (tipos 4, 5, 7 y 8).</summary>
        CobroPago,
        /// <summary>Mueve stock y nunca asienta: remitos, devoluciones, transferencias, recetas, fabricación.</summary>
        NoContable,
        /// <summary>Todo lo demás.</summary>
        Otro,
        /// <summary>Nota de crédito: su signo en el aspecto sale de si afecta stock.</summary>
        NotaCredito
    }

    public static class ComprobanteFamilias
    {
        /// <summary>La familia de un comprobante a partir de su tabla y su tipo.</summary>
        public static ComprobanteFamilia De(string tabla, int tipo)
        {
            string t = (tabla ?? "").Trim();
            // MOVNOCONTABLES gives NoContable for any type, so the type is looked at only for
            // MOVCONTABLES.
            if (t.Equals("MOVNOCONTABLES", StringComparison.OrdinalIgnoreCase)) return ComprobanteFamilia.NoContable;
            if (!t.Equals("MOVCONTABLES", StringComparison.OrdinalIgnoreCase)) return ComprobanteFamilia.Otro;

            // For example, type 5 in MOVCONTABLES gives CobroPago, while type 5 in MOVNOCONTABLES
            // gives NoContable.
            if (tipo == 4 || tipo == 5 || tipo == 7 || tipo == 8) return ComprobanteFamilia.CobroPago;
            return ComprobanteFamilia.Contable;
        }
    }
}
