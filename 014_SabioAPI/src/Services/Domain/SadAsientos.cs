using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Asientos de planilla de caja: el encabezado en ASIENTOS vinculado al turno por ASIXCAJA, y sus
    /// renglones al debe y al haber en DETASIENTOS y MOVIMCONTA (los llama CajasService.AgregarMovimientoAsync).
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

        /// <summary>
        /// Agrega el encabezado, con su Nromov ya tomado de GEN_ASI: MOVCAJAS guarda sólo los turnos, así que
        /// el movimiento es un asiento vinculado por ASIXCAJA al turno abierto de la caja (el mayor sin cierre).
        /// </summary>
        public static MovcajasModel AgregarEncabezadoCaja(SabioDbContext.SabioDbContext db, MovcajasModel encabezado)
        {
            int turno = db.Movcajas.Where(m => m.Nrocaj == encabezado.Nrocaj && m.Feccie == null).Max(m => m.Nromov);
            db.Asientos.Add(new AsientosModel
            {
                Numero = encabezado.Nromov, Asinum = encabezado.Nromov, Fecha = encabezado.Fecha ?? DateTime.Today,
                Hora = DateTime.Now.TimeOfDay, Fecing = DateTime.Now, Concep = encabezado.Detalle, Tipo = 1, Subtip = 0,
                Asidep = 1, Unineg = 1, Presup = false, Oculta = false,
            });
            db.Asixcaja.Add(new AsixcajaModel { Asient = encabezado.Nromov, Nromov = turno });
            return encabezado;
        }

        /// <summary>Renglón del asiento del encabezado, que suman el detalle y los totales del turno.</summary>
        private static void AgregarRenglonAsiento(SabioDbContext.SabioDbContext db, MovcajasModel encabezado, short reglon,
            string cuenta, string tipo, decimal monto, short cencos, decimal tasa) =>
            db.Detasientos.Add(new DetasientosModel { Numero = encabezado.Nromov, Reglon = reglon, Cuenta = cuenta, Tipo = tipo, Monto = monto, Cencos = cencos, Tasa = tasa });

        /// <summary>Agrega el renglón al debe del encabezado (tipo de flujo 1).</summary>
        public static void AgregarMovimientoCajaDebe(SabioDbContext.SabioDbContext db, MovcajasModel encabezado, MovimContaModel movimiento)
        {
            movimiento.Id = ProximoId(db);
            movimiento.Nromov = encabezado.Nromov;
            movimiento.Importe = movimiento.ImporteOri;
            db.Movimconta.Add(movimiento);
            AgregarRenglonAsiento(db, encabezado, 1, movimiento.Cuenta, "D", movimiento.ImporteOri, movimiento.Cencos, movimiento.TasaConversion);
        }

        /// <summary>Agrega el renglón al haber del encabezado con los datos dados.</summary>
        public static Task AgregarMovimientoCajaHaber(SabioDbContext.SabioDbContext db, MovcajasModel encabezado, short tipofl, decimal origfl,
            DateTime asiento, string cuenta, decimal importe, short monedaOrigen, decimal importeOri, short nrocaja, int? hojaruta,
            string? detalle, DateTime fecha, short deposi, short cencos, decimal tasa)
        {
            AgregarRenglonAsiento(db, encabezado, 2, cuenta, "H", importe, cencos, tasa);
            AsientosModel cabecera = db.Asientos.Local.First(a => a.Numero == encabezado.Nromov);
            cabecera.Deposi = cabecera.Asidep = deposi;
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
