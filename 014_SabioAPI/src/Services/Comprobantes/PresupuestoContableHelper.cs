using System;
using QuataTia.DTOs.Configuration;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes
{
    /// <summary>
    /// Ajustes del circuito "presupuesto contable": cuando la configuracion lo
    /// indica, el comprobante va a la tabla MOVCONTABLES, marcado como presupuesto,
    /// y sus precios pueden armarse netos, sin IVA.
    /// </summary>
    public static class PresupuestoContableHelper
    {
        /// <summary>
        /// Codigo del parametro cuyo Boole2 prende el switch de precios sin IVA.
        /// </summary>
        public const string Parametro = "CONTAPRESU";

        /// <summary>
        /// True si la configuracion activa el circuito de presupuesto contable
        /// (es presupuesto y la tabla es MOVCONTABLES).
        /// </summary>
        public static bool Aplica(ComprobanteConfigDTO config)
        {
            // A null Tabla counts as empty, and surrounding spaces and letter case are ignored.
            // Both conditions must hold.
            return config.EsPresupuesto
                && string.Equals((config.Tabla ?? string.Empty).Trim(), "MOVCONTABLES", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Precio del articulo: el neto con IVA agregado, o el neto pelado si el
        /// switch esta prendido.
        /// </summary>
        public static decimal PrecioArticulo(decimal neto, decimal ivaArticulo, ParametrosModel contaPresu)
        {
            // Boole2 is compared with true, so a null parameter or a null Boole2 counts as
            // switched off.
            if (contaPresu != null && contaPresu.Boole2 == true)
            {
                return Math.Round(neto, 4);
            }
            // For example, neto 100 with ivaArticulo 21 gives 121.0000. Rounding is to 4 decimals
            // here and to 6 in PrecioOrigen.
            return Math.Round(neto * (1m + (ivaArticulo / 100m)), 4);
        }

        /// <summary>
        /// Precio en moneda de origen: con IVA agregado si el switch esta apagado y
        /// la cabecera discrimina IVA; con IVA quitado si el switch esta prendido y
        /// la cabecera no discrimina IVA; en otro caso, sin cambios.
        /// </summary>
        public static decimal PrecioOrigen(decimal preuni, decimal iva, bool discriminaIva, ParametrosModel contaPresu)
        {
            bool contaPresuEnabled = contaPresu?.Boole2 == true;
            if (!contaPresuEnabled && discriminaIva)
            {
                return Math.Round(preuni * (1m + (iva / 100m)), 6);
            }
            if (contaPresuEnabled && !discriminaIva)
            {
                // This reverses the addition above. For example, 121 with iva 21 gives 100.000000.
                return Math.Round(preuni / (1m + (iva / 100m)), 6);
            }
            // In the other two cases preuni is returned without any rounding.
            return preuni;
        }

    }
}
