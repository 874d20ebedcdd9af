/*
 * Prices live weight by kilo bracket and costs a slaughter batch from parameter and input DTOs,
 * working only on the values passed in. PrecioPorTipificacion picks a price from weight brackets.
 * Calcular first totals every cost line, then turns carcass, primary freight and quartering into
 * per-kg rates. It scales those rates by each quarter's input-to-output ratio, adds each cut's own
 * production cost, and returns the cuts sorted. CostoCuarteoTotal feeds Calcular; the other
 * helpers stand alone.
 */
using System.Collections.Generic;
using System.Linq;

namespace QuataTia.Calculators.Faenas;

    /// <summary>
    /// Motor puro del costeo de faena: sin DB, sin tocar la bolsa de descuentos.
    /// </summary>
    public static class CosteoFaenaCalculator
    {
        /// <summary>Precio por kg según el tramo ganado, y vaquillona si es "VQ".</summary>
        public static decimal PrecioPorTipificacion(IReadOnlyList<FaenaTramoTipificacionDTO> tramos, decimal kilos, string tipificacion)
        {
            // An empty list returns 0 here, so the later ordenados[^1] is never reached on an
            // empty list.
            if (tramos.Count == 0)
            {
                return 0m;
            }

            // A null HastaKg sorts as decimal.MaxValue, so the open-ended bracket always ends up
            // last.
            var ordenados = tramos
                .OrderBy(t => t.HastaKg ?? decimal.MaxValue)
                .ToList();

            // Takes the first bracket whose limit is at or above kilos, otherwise the last one.
            // With limits 200, 300 and null, 250 kg picks 300 and 350 kg picks the null bracket;
            // without a null bracket, 350 kg falls back to the 300 bracket.
            var tramo = ordenados.FirstOrDefault(t => t.HastaKg != null && kilos <= t.HastaKg)
                ?? ordenados[^1];

            // The comparison is exact and case-sensitive, so any value other than "VQ", including
            // null, gets the novillito price.
            return tipificacion == "VQ" ? tramo.PrecioVaquillona : tramo.PrecioNovillito;
        }

        public static decimal CostoCuarteoMedia(FaenaParametrosCosteoDTO parametros, decimal kgObtenidos)
        {
            // "M" charges the flat tariff per half carcass; any other value, including the default
            // "K", charges per kilo obtained.
            return parametros.BaseCuarteo == "M"
                ? parametros.TarifaCuarteo
                : parametros.TarifaCuarteo * kgObtenidos;
        }

        public static decimal CostoCuarteoTotal(FaenaParametrosCosteoDTO parametros, CosteoFaenaEntradaDTO entrada)
        {
            // Uses the same base switch as CostoCuarteoMedia, applied to the half count or to the
            // total trimmed kilos.
            return parametros.BaseCuarteo == "M"
                ? parametros.TarifaCuarteo * entrada.MediasCuarteadas
                : parametros.TarifaCuarteo * entrada.KgTrozadoObtenido;
        }

        public static decimal CostoBolsas(int unidades, decimal precioUsd, decimal tipoCambio)
        {
            // For example, 100 bags at 0.235 USD with an exchange rate of 1520 cost 35720.
            return unidades * precioUsd * tipoCambio;
        }

        public static (decimal Kg, decimal Pc) Merma(decimal entrada, decimal salida)
        {
            var kg = entrada - salida;
            // The percentage is taken over the input weight; a zero or negative input gives 0%
            // instead of dividing by zero. For example, 100 in and 95 out gives (5, 5).
            var pc = entrada > 0 ? kg / entrada * 100m : 0m;
            return (kg, pc);
        }

        /// <summary>
        /// Distribuye la partida común entre cortes: por cada corte útil (no
        /// subproducto, con peso > 0), el campo, flete, gancho, cuarteo y
        /// producción por kg, el costo base de venta y los precios destino a
        /// Córdoba / Mendoza. Campo, flete, gancho y cuarteo se prorratean por
        /// la participación de cada cuarto; producción son todos los gastos de
        /// desposte del corte (mano de obra + bolsas + cajas).
        /// </summary>
        public static CosteoFaenaResultadoDTO Calcular(FaenaParametrosCosteoDTO parametros, CosteoFaenaEntradaDTO entrada)
        {
            // These totals include by-product lines, and KgNoble and KgSubproducto split the kilos
            // by the EsSubproducto flag.
            var resultado = new CosteoFaenaResultadoDTO
            {
                TotalCanal = entrada.ImporteCanalTotal,
                TotalFletePrimario = parametros.FletePrimarioTotal,
                TotalCuarteo = CostoCuarteoTotal(parametros, entrada),
                TotalManoObra = entrada.Egresos.Sum(e => e.ManoObra),
                TotalBolsas = entrada.Egresos.Sum(e => e.Bolsas),
                TotalCajas = entrada.Egresos.Sum(e => e.Cajas),
                KgNoble = entrada.Egresos.Where(e => !e.EsSubproducto).Sum(e => e.Kilos),
                KgSubproducto = entrada.Egresos.Where(e => e.EsSubproducto).Sum(e => e.Kilos),
            };
            resultado.TotalCosto = resultado.TotalCanal + resultado.TotalFletePrimario + resultado.TotalCuarteo
                + resultado.TotalManoObra + resultado.TotalBolsas + resultado.TotalCajas;

            // Carcass and freight are spread over carcass kilos, and a zero weight gives a rate of
            // 0.
            var campoKg = entrada.KgCanalTotal > 0 ? entrada.ImporteCanalTotal / entrada.KgCanalTotal : 0m;
            var fletePrimarioKg = entrada.KgCanalTotal > 0 ? parametros.FletePrimarioTotal / entrada.KgCanalTotal : 0m;
            var ganchoKg = campoKg + fletePrimarioKg;
            // Quartering is spread over trimmed output kilos, not over carcass kilos.
            var cuarteoKg = entrada.KgTrozadoObtenido > 0 ? resultado.TotalCuarteo / entrada.KgTrozadoObtenido : 0m;

            // Null quarters become the empty string in both dictionaries, so the two lookups match
            // on the same key.
            var kilosPorCuarto = entrada.Egresos
                .Where(e => !e.EsSubproducto)
                .GroupBy(e => e.Cuarto ?? string.Empty)
                .ToDictionary(g => g.Key, g => g.Sum(e => e.Kilos));
            var ingresoPorCuarto = entrada.IngresosPorCuarto
                .GroupBy(i => i.Cuarto ?? string.Empty)
                .ToDictionary(g => g.Key, g => g.Sum(i => i.Kilos));

            foreach (var egreso in entrada.Egresos.Where(e => !e.EsSubproducto && e.Kilos > 0))
            {
                var cuarto = egreso.Cuarto ?? string.Empty;
                // Missing entries fall back so that the ratio becomes 1, leaving the base rates
                // unscaled.
                var kilosTotalCuarto = kilosPorCuarto.TryGetValue(cuarto, out var kt) ? kt : egreso.Kilos;
                var kilosIngresoCuarto = ingresoPorCuarto.TryGetValue(cuarto, out var ki) ? ki : kilosTotalCuarto;
                // For example, a quarter that took in 120 kg and yielded 100 kg of noble cuts
                // gives 1.2, so a campo rate of 1000 becomes 1200 per output kilo.
                var participacionCuarto = kilosTotalCuarto > 0 ? kilosIngresoCuarto / kilosTotalCuarto : 1m;
                // ProduccionKg divides by egreso.Kilos, which the loop filter keeps above zero.
                var producto = new CosteoProductoDTO
                {
                    Articulo = egreso.Articulo,
                    Descripcion = egreso.Descripcion,
                    Cuarto = cuarto,
                    Kilos = egreso.Kilos,
                    CampoKg = decimal.Round(campoKg * participacionCuarto, 4),
                    FletePrimarioKg = decimal.Round(fletePrimarioKg * participacionCuarto, 4),
                    GanchoKg = decimal.Round(ganchoKg * participacionCuarto, 4),
                    CuarteoKg = decimal.Round(cuarteoKg * participacionCuarto, 4),
                    ProduccionKg = decimal.Round((egreso.ManoObra + egreso.Bolsas + egreso.Cajas) / egreso.Kilos, 4),
                };
                // Built from already rounded parts, so rounding differences can add up.
                producto.BaseKg = decimal.Round(producto.GanchoKg + producto.CuarteoKg + producto.ProduccionKg, 4);
                // Delivery freight is added as a flat amount per kilo for each destination.
                producto.PrecioCordoba = decimal.Round(producto.BaseKg + entrada.FleteEntregaCordoba, 4);
                producto.PrecioMendoza = decimal.Round(producto.BaseKg + entrada.FleteEntregaMendoza, 4);
                producto.CostoTotal = decimal.Round(producto.BaseKg * producto.Kilos, 4);
                resultado.Productos.Add(producto);
            }

            // OrderBy is stable, so cuts with the same quarter and description keep their input
            // order.
            resultado.Productos = resultado.Productos
                .OrderBy(p => p.Cuarto).ThenBy(p => p.Descripcion)
                .ToList();

            return resultado;
        }
    }
