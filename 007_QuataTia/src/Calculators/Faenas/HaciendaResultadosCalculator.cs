using System;
using System.Collections.Generic;
using System.Linq;
using QuataTia.DTOs.Faenas.Costeo;

namespace QuataTia.Calculators.Faenas
{
    /// <summary>
    /// Motor puro del análisis de costeo de Hacienda.
    ///
    /// Sin dependencias de BD: recibe valores ya resueltos y devuelve una
    /// estructura tipada. No graba nada.
    ///
    /// Porcentajes: todos salen como FRACCIÓN (0.065 = 6,5%). Las mermas y los
    /// porcentajes de cortes de la carga se normalizan con <see cref="ComoFraccion"/>;
    /// los parámetros del costo ya vienen como fracción.
    /// </summary>
    public static class HaciendaResultadosCalculator
    {
        public static HaciendaResultadosDTO Calcular(HaciendaCargaDetalleDTO carga, HaciendaResultadosParametrosDTO parametros)
        {
            // ── Insumos · cuarteo y desposte ─────────────────────────────────
            //
            // Las mermas y los porcentajes de cortes se llevan a fracción.
            var mCua = ComoFraccion(carga.MermaCuarteo);
            var pCare = ComoFraccion(carga.PctCare);
            var pCortito = ComoFraccion(carga.PctCortito);
            var pPierna = ComoFraccion(carga.PctPierna);
            var pCost = ComoFraccion(carga.PctCostillar);
            var incluyeCare = carga.IncluyeCare == "S";

            // Una sola calidad ignora los gancho2.
            var kgCanal = KgCanalEfectivo(carga);
            var precioGancho = PrecioGanchoEfectivo(carga);

            var kgVivo = carga.KgVivo;
            // Each head yields two half carcasses.
            var medias = carga.Cabezas * 2;

            // ── Faena (gancho) ───────────────────────────────────────────────
            //
            // Con dos calidades, precioGancho es el promedio ponderado de ambas.
            var compra = CostoCompra(carga, kgCanal, precioGancho);

            var costoFaenaGancho = compra + carga.FletePrimario + parametros.FaenaCiclo1;
            var feGancho = FleteEntregaFaena(carga, kgCanal, parametros);

            // Every later kg figure starts from the carcass weight after the quartering loss; e.g.
            // 1000 kg with a 2% loss leaves 980 kg.
            var kgCanalTotalCosteo = kgCanal * (1 - mCua);

            // ── Cuarteo ──────────────────────────────────────────────────────
            var howCare = kgCanalTotalCosteo * pCare;
            var howCortito = kgCanalTotalCosteo * pCortito;
            var howPierna = kgCanalTotalCosteo * pPierna;
            var howCost = kgCanalTotalCosteo * pCost;

            // Quartering labour is charged on the kg entering quartering, before the loss, while
            // the per-kg cost divides by the kg after it.
            var cuMoTotal = kgCanal * parametros.MoCuarteo;
            var cuostoCuarteo = costoFaenaGancho + cuMoTotal;
            var cuPostKg = SafeDiv(cuostoCuarteo, kgCanalTotalCosteo);

            var cuFleteEntrega = kgCanalTotalCosteo * parametros.FleteCba;

            // ── Desposte ─────────────────────────────────────────────────────
            //
            // Sin care, solo la pierna y el cortito entran al desposte.
            var piPiernaCortito = howCortito + howPierna;
            var despoKgDespo = incluyeCare ? piPiernaCortito + howCare : piPiernaCortito;

            // Con merma cargada, el valor ingresado reemplaza al default.
            var mDespo = carga.MermaDesposte > 0 ? ComoFraccion(carga.MermaDesposte)
                       : incluyeCare ? parametros.MermaDesposteConCare
                                     : parametros.MermaDesposteSinCare;
            var despoNobles = despoKgDespo * (1 - mDespo);

            var insumos = ArmarInsumos(medias, incluyeCare, parametros);

            // Boning inherits the quartering cost per kg only for the kg it takes in, so costillar
            // (and care when excluded) carries none of it.
            var despoProrratCuarteo = cuPostKg * despoKgDespo;
            var despoMOTotal = despoNobles * parametros.MoDesposte;
            var despoCostoTotal = despoProrratCuarteo + despoMOTotal + insumos.Total;
            var despoFleteEntrega = despoNobles * parametros.FleteCba;
            // Quartering per-kg cost plus delivery freight, spread over the kg left after the
            // quartering loss; with no kg left SafeDiv returns 0 rather than throwing.
            var cuKgGondola = SafeDiv(cuostoCuarteo + cuFleteEntrega, kgCanalTotalCosteo);
            var despoKgGondola = SafeDiv(despoCostoTotal + despoFleteEntrega, despoNobles);

            // The hook-sold weight is costillar, plus care when it does not enter boning, as cut
            // from the carcass, with no boning loss applied.
            var despoGancho = incluyeCare ? howCost : howCare + howCost;
            var despoNobles2 = despoGancho + despoNobles;
            // The two shares add up to 1 unless both weights are zero, in which case both are 0
            // and the weighted final cost is 0.
            var despoPartGancho = SafeDiv(despoGancho, despoNobles2);
            var despoPartNobles = SafeDiv(despoNobles, despoNobles2);

            // The denominator for each item's share; the four shares add up to 1 when this is
            // nonzero.
            var totalInversion = despoCostoTotal + despoFleteEntrega;

            var resultados = new HaciendaResultadosDTO
            {
                PrecioGanchoEfectivo = precioGancho,
                Calidades = ArmarCalidades(carga, kgCanal, precioGancho),

                Faena = new HaciendaResultadosFaenaDTO
                {
                    Medias = medias,
                    Rendimiento = SafeDiv(kgCanal, kgVivo),
                    KgPromedioMedia = SafeDiv(kgCanal, medias),
                    CostoCompra = compra,
                    FletePrimario = carga.FletePrimario,
                    CostoFaenaCiclo1 = parametros.FaenaCiclo1,
                    TotalGancho = costoFaenaGancho,
                    CostoKgGancho = SafeDiv(costoFaenaGancho, kgCanal),
                    FleteEntregaFaena = feGancho,
                    CostoKgGondola = SafeDiv(costoFaenaGancho + feGancho, kgCanal),
                },

                Cuarteo = new HaciendaResultadosCuarteoDTO
                {
                    KgIngreso = kgCanal,
                    KgEgreso = kgCanalTotalCosteo,
                    MermaKg = kgCanal - kgCanalTotalCosteo,
                    MermaPct = mCua,
                    KgCare = howCare,
                    KgCortito = howCortito,
                    KgPierna = howPierna,
                    KgCostillar = howCost,
                    SumaPct = pCare + pCortito + pPierna + pCost,
                    MoTotal = cuMoTotal,
                    Total = cuostoCuarteo,
                    KgPost = cuPostKg,
                    FleteEntrega = cuFleteEntrega,
                    KgGondola = cuKgGondola,
                },

                Desposte = new HaciendaResultadosDesposteDTO
                {
                    IncluyeCare = incluyeCare,
                    KgPiernaCortito = piPiernaCortito,
                    KgCare = howCare,
                    KgIngreso = despoKgDespo,
                    MermaPct = mDespo,
                    KgNobles = despoNobles,
                    MermaKg = despoKgDespo - despoNobles,
                    Insumos = insumos,
                    ProrrateoCuarteo = despoProrratCuarteo,
                    MoTotal = despoMOTotal,
                    Total = despoCostoTotal,
                    KgSinFlete = SafeDiv(despoCostoTotal, despoNobles),
                    FleteEntrega = despoFleteEntrega,
                    KgGondola = despoKgGondola,
                },

                Conclusiones = new HaciendaResultadosConclusionesDTO
                {
                    KgGanchoMix = despoGancho,
                    KgNobles = despoNobles,
                    KgPonderadoTotal = despoNobles2,
                    PartGancho = despoPartGancho,
                    PartNobles = despoPartNobles,
                    PondGancho = cuKgGondola * despoPartGancho,
                    PondNobles = despoKgGondola * despoPartNobles,
                    Ponderado = cuKgGondola * despoPartGancho + despoKgGondola * despoPartNobles,

                    Incidencia = new List<HaciendaResultadosIncidenciaDTO>
                    {
                        new() { Nombre = "Compra + flete 1° + MO cuarteo", Monto = despoProrratCuarteo, Pct = SafeDiv(despoProrratCuarteo, totalInversion) },
                        new() { Nombre = "MO desposte", Monto = despoMOTotal, Pct = SafeDiv(despoMOTotal, totalInversion) },
                        new() { Nombre = "Insumos (cajas y bolsas)", Monto = insumos.Total, Pct = SafeDiv(insumos.Total, totalInversion) },
                        new() { Nombre = "Flete entrega a sucursal", Monto = despoFleteEntrega, Pct = SafeDiv(despoFleteEntrega, totalInversion) },
                    }
                },
            };

            return resultados;
        }

        // ── Precio y kg que usa el costeo ────────────────────────────────────
        //
        // Públicas para que otros llamadores usen la misma fórmula.

        /// <summary>El precio que usa el costeo: ponderado cuando hay dos calidades, el base si no.</summary>
        public static decimal PrecioGanchoEfectivo(HaciendaCargaDetalleDTO carga)
        {
            // Without a positive second price the base price is used even when DosCalidades is
            // set, and CostoCompra does the same.
            if (!carga.DosCalidades || carga.PrecioGancho2 <= 0m) return carga.PrecioGancho;
            var k1 = carga.KgCalidad1;
            var k2 = carga.KgMamiTotal;
            var total = k1 + k2;
            // With no kg in either quality the price is a plain average, e.g. 3000 and 2600 give
            // 2800.
            return total > 0m ? (carga.PrecioGancho * k1 + carga.PrecioGancho2 * k2) / total
                              : (carga.PrecioGancho + carga.PrecioGancho2) / 2m;
        }

        /// <summary>El kg de canal que usa el costeo: la suma de calidades cuando hay dos, si no el base.</summary>
        public static decimal KgCanalEfectivo(HaciendaCargaDetalleDTO carga)
            => carga.DosCalidades && carga.KgCanalCalidades > 0m ? carga.KgCanalCalidades : carga.KgCanal;

        /// <summary>
        /// Lleva un valor a FRACCIÓN: un valor mayor que 1 se toma como porcentaje
        /// (40 → 0,40); si no, ya es una fracción.
        /// </summary>
        private static decimal ComoFraccion(decimal valor) => valor > 1m ? valor / 100m : valor;

        private static decimal SafeDiv(decimal a, decimal b) => b == 0m ? 0m : a / b;

        /// <summary>
        /// Con dos calidades, cada una a su precio; si no, el precio por el kg total.
        /// </summary>
        private static decimal CostoCompra(HaciendaCargaDetalleDTO carga, decimal kgCanal, decimal precioGancho)
            => carga.DosCalidades && carga.PrecioGancho2 > 0m
                ? carga.PrecioGancho * carga.KgCalidad1 + carga.PrecioGancho2 * carga.KgMamiTotal
                : precioGancho * kgCanal;

        /// <summary>
        /// Con dos calidades, la calidad 1 y Mami Córdoba van a la tarifa Cba y
        /// Mami Mendoza a la tarifa Mza; si no, todo el kg a la tarifa Cba.
        /// </summary>
        private static decimal FleteEntregaFaena(HaciendaCargaDetalleDTO carga, decimal kgCanal, HaciendaResultadosParametrosDTO parametros)
            => carga.DosCalidades
                ? carga.KgCalidad1 * parametros.FleteCba + carga.KgMamiCordoba * parametros.FleteCba + carga.KgMamiMendoza * parametros.FleteMza
                : kgCanal * parametros.FleteCba;

        private static List<HaciendaResultadosCalidadDTO> ArmarCalidades(HaciendaCargaDetalleDTO carga, decimal kgCanal, decimal precioPonderado)
        {
            // Lista vacía cuando no hay 2° calidad.
            if (!carga.DosCalidades || carga.PrecioGancho2 <= 0m)
                return new List<HaciendaResultadosCalidadDTO>();

            // Shares are taken against the whole carcass kg, so they add up to 1 only when the
            // quality kg add up to kgCanal.
            HaciendaResultadosCalidadDTO Fila(string nombre, decimal precio, decimal kilos) => new()
            {
                Nombre = nombre,
                Precio = precio,
                Kilos = kilos,
                Participacion = SafeDiv(kilos, kgCanal),
                Ponderacion = precio * SafeDiv(kilos, kgCanal),
            };

            return new List<HaciendaResultadosCalidadDTO>
            {
                Fila("Calidad 1 (RB) — flete CBA", carga.PrecioGancho, carga.KgCalidad1),
                Fila("Calidad 2 (Mami Córdoba) — flete CBA", carga.PrecioGancho2, carga.KgMamiCordoba),
                Fila("Calidad 2 (Mami Mendoza) — flete Mza", carga.PrecioGancho2, carga.KgMamiMendoza),
                new()
                {
                    Nombre = "Precio gancho ponderado",
                    Precio = precioPonderado,
                    Kilos = kgCanal,
                    Participacion = 1m,
                    Ponderacion = precioPonderado,
                    EsTotal = true,
                },
            };
        }

        private static HaciendaResultadosInsumosDTO ArmarInsumos(int medias, bool incluyeCare, HaciendaResultadosParametrosDTO p)
        {
            // 1 caja lista cada 3 medias, redondeo al entero más cercano.
            var cajas = (int)Math.Round(medias / 3m, MidpointRounding.AwayFromZero);

            // Bag prices are in USD and converted with Tc; a missing key costs 0 instead of
            // throwing.
            decimal USD(string key) => p.BolsasUsd.GetValueOrDefault(key, 0m) * p.Tc;
            decimal CajaEv(string bolsa) => p.TapaBlanca + p.FondoCaja + p.Cinta10 / 10m + p.EtiquetaOppUsd * p.Tc * 3m + USD(bolsa) * 3m;

            // Same as CajaEv("ev4060"), but computed once because most rows share it.
            var bolsaEv = p.TapaBlanca + p.FondoCaja + p.Cinta10 / 10m + p.EtiquetaOppUsd * p.Tc * 3m + USD("ev4060") * 3m;
            // Bone-in boxes use the brown lid and the automatic label in local currency, with no
            // bag.
            var bolsaEvGarron = p.TapaMarron + p.FondoCaja + p.Cinta10 / 10m + p.EtiquetaAuto * 3m;

            // Por media: una caja cada 3 medias, así que cada media carga un tercio
            // del costo de la caja.
            decimal PorMedia(decimal total) => total / 3m;
            decimal PorMediaCare(decimal total) => incluyeCare ? PorMedia(total) : 0m;

            var filasCortito = new List<HaciendaResultadosInsumoFilaDTO>
            {
                Fila("Aguja Enfriada", "CORTITO", cajas, bolsaEv, PorMedia),
                Fila("Paleta Completa", "CORTITO", cajas, bolsaEv, PorMedia),
                Fila("Tapa de Asado A", "CORTITO", cajas, bolsaEv, PorMedia),
                Fila("Brazuelo c/Hueso", "CORTITO", cajas, bolsaEvGarron, PorMedia),
                Fila("Recorte Trimming", "CORTITO", p.RecorteCajas, bolsaEv, d => d * 5m / 12m),
            };

            var filasPierna = new List<HaciendaResultadosInsumoFilaDTO>
            {
                Fila("Bola de Lomo EV", "PIERNA", cajas, CajaEv("ev3550"), PorMedia),
                Fila("Cuadril C/T C/C EV", "PIERNA", cajas, bolsaEv, PorMedia),
                Fila("Nalga C/Tapa EV", "PIERNA", cajas, bolsaEv, PorMedia),
                Fila("Nalga de Afuera", "PIERNA", cajas, bolsaEv, PorMedia),
                Fila("Garrón c/Hueso", "PIERNA", cajas, bolsaEvGarron, PorMedia),
            };

            var filasCare = new List<HaciendaResultadosInsumoFilaDTO>
            {
                Fila("Bife Ancho C/Tapa (CARE)", "CARE", incluyeCare ? cajas : 0, CajaEv("ev2545"), PorMediaCare, care: true),
                Fila("Bife Angosto (CARE)", "CARE", incluyeCare ? cajas : 0, CajaEv("ev2580"), PorMediaCare, care: true),
                Fila("Lomo A (CARE)", "CARE", incluyeCare ? cajas : 0, CajaEv("ev2060"), PorMediaCare, care: true),
            };

            var filas = filasCortito.Concat(filasPierna).Concat(filasCare).ToList();
            // Both totals are always returned so the caller can compare them; only Total follows
            // incluyeCare.
            var totalSin = filas.Where(f => !f.EsCare).Sum(f => f.Lote);
            var totalCon = filas.Sum(f => f.Lote);

            return new HaciendaResultadosInsumosDTO
            {
                Filas = filas,
                Total = incluyeCare ? totalCon : totalSin,
                TotalSinCare = totalSin,
                TotalConCare = totalCon,
            };
        }

        /// <summary>
        /// Lote is the batch cost (boxes times box cost); PorMedia applies the given spreading rule
        /// to a single box cost.
        /// </summary>
        private static HaciendaResultadosInsumoFilaDTO Fila(string articulo, string cuarto, int cajas, decimal costoCaja, Func<decimal, decimal> porMedia, bool care = false)
            => new()
            {
                Articulo = articulo,
                Cuarto = cuarto,
                Cajas = cajas,
                CostoCaja = costoCaja,
                Lote = cajas * costoCaja,
                PorMedia = porMedia(costoCaja),
                EsCare = care,
            };
    }
}
