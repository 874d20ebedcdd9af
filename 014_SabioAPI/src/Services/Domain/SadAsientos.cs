using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Asientos de planilla de caja: el encabezado en MOVCAJAS y sus renglones al debe y al haber
    /// en MOVIMCONTA (los llama CajasService.AgregarMovimientoAsync).
    /// </summary>
    internal static class SadAsientos
    {
        /// <summary>Moneda de una caja en pesos.</summary>
        public const short MonedaPesos = 1;

        /// <summary>Origen del movimiento de flujo: la planilla de cajas.</summary>
        public enum OrigenMovcajas
        {
            ToAgn = 1,
        }

        /// <summary>Agrega el encabezado, con su Nromov ya tomado de GEN_NROCAJ.</summary>
        public static MovcajasModel AgregarEncabezadoCaja(SabioDbContext.SabioDbContext db, MovcajasModel encabezado)
        {
            db.Movcajas.Add(encabezado);
            return encabezado;
        }

        /// <summary>Agrega el renglón al debe del encabezado (tipo de flujo 1).</summary>
        public static void AgregarMovimientoCajaDebe(SabioDbContext.SabioDbContext db, MovcajasModel encabezado, MovimContaModel movimiento)
        {
            movimiento.Id = ProximoId(db);
            movimiento.Nromov = encabezado.Nromov;
            movimiento.Importe = movimiento.ImporteOri;
            db.Movimconta.Add(movimiento);
        }

        /// <summary>Agrega el renglón al haber del encabezado con los datos dados.</summary>
        public static Task AgregarMovimientoCajaHaber(SabioDbContext.SabioDbContext db, MovcajasModel encabezado, short tipofl, decimal origfl,
            DateTime asiento, string cuenta, decimal importe, short monedaOrigen, decimal importeOri, short nrocaja, int? hojaruta,
            string? detalle, DateTime fecha, short deposi, short cencos, decimal tasa)
        {
            db.Movimconta.Add(new MovimContaModel
            {
                Id = ProximoId(db),
                Nromov = encabezado.Nromov,
                Asiento = asiento,
                Nrocaja = nrocaja,
                Tipofl = tipofl,
                Origfl = origfl,
                Tipoorigfl = nrocaja,
                Nroorigfl = encabezado.Nromov.ToString(),
                Cuenta = cuenta,
                Importe = importe,
                MonedaOrigen = monedaOrigen,
                ImporteOri = importeOri,
                Hojaruta = hojaruta,
                Detalle = detalle,
                Fecha = fecha,
                Deposi = deposi,
                Cencos = cencos,
                TasaConversion = tasa,
                TasaConversionFic = tasa,
                RefAuxiliar1 = encabezado.RefAuxiliar1,
            });
            return Task.CompletedTask;
        }

        /// <summary>El próximo ID de MOVIMCONTA (Proximo): el mayor grabado o agregado sin grabar, más uno.</summary>
        private static int ProximoId(SabioDbContext.SabioDbContext db) =>
            Math.Max(db.Movimconta.Max(m => (int?)m.Id) ?? 0, db.Movimconta.Local.Max(m => (int?)m.Id) ?? 0) + 1;
    }
}
