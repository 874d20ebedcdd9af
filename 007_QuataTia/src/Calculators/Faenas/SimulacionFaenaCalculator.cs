using QuataTia.DTOs.Faenas;
using QuataTia.DTOs.Faenas.Costeo;

namespace QuataTia.Calculators.Faenas;

/// <summary>
/// Calculador puro del simulador de faena: lo que se gasta en traer y armar las medias,
/// sobre lo que rinde el par limpio. Sin IO y sin estado — se prueba sin base
/// de datos, igual que el resto de los calculadores.
///
/// Cadena de rendimientos (cada etapa parte de lo que dejó la anterior):
///   pie → canal (merma Faena%) → uso/cuarteado (merma Cuarteo%) → carne noble (merma Producción%).
/// </summary>
public static class SimulacionFaenaCalculator
{
    /// <summary>
    /// Each loss is applied to what the previous stage left: 10 head × 400 kg = 4000 kg live; 40%
    /// faena loss gives 2400 carcass; 5% quartering loss gives 2280; 30% production loss gives 1596
    /// noble.
    /// </summary>
    public static QuataTia.DTOs.Faenas.Costeo.SimulacionResultadoDTO Calcular(FaenaParametrosCosteoDTO parametros, QuataTia.DTOs.Faenas.Costeo.SimulacionParametrosDTO entrada)
    {
        // Weights stay unrounded through the chain and are rounded only when stored, so later
        // stages do not build up rounding error.
        var kgPie = (decimal)entrada.Cabezas * entrada.PesoPromedio;
        var kgCanal = kgPie * (1 - entrada.MermaFaena / 100m);
        var kgCuarteado = kgCanal * (1 - entrada.MermaCuarteo / 100m);
        // KG noble = lo que sale de desmenuzar el cuarteado y aplicar la merma de producción.
        // Los cortes salen del desmenuzado, NO del cuarteado: sumarlos sería contarlos dos veces.
        var kgNoble = kgCuarteado * (1 - entrada.MermaProduccion / 100m);

        // Every head gives two halves.
        var r = new QuataTia.DTOs.Faenas.Costeo.SimulacionResultadoDTO
        {
            KgPie = decimal.Round(kgPie, 2),
            KgCanal = decimal.Round(kgCanal, 2),
            KgCuarteado = decimal.Round(kgCuarteado, 2),
            KgNoble = decimal.Round(kgNoble, 2),
            Medias = entrada.Cabezas * 2,
        };

        // 1) Hacienda: a la balanza del $/kg canal por default (referencia del documento);
        //    "P/kg vivo" es el método opcional.
        r.ImporteHacienda = entrada.ModoCompra == "P"
            ? ImporteEnPie(parametros, entrada, kgPie)
            : decimal.Round(kgCanal * entrada.PrecioKgCanal, 2);

        // 2) Flete del primario (ya viene con comisión metida).
        r.ImporteFletePrimario = decimal.Round(parametros.FletePrimarioTotal, 2);

        // 3) Cuarteo — la base se elige por tarifa (admite los dos esquemas históricos):
        //    por media (tarifa $/media × medias, incluidas las de descarte; default del doc) o
        //    por kilo cuarteado (variante histórica).
        r.ImporteCuarteo = decimal.Round(parametros.BaseCuarteo == "M"
            ? parametros.TarifaCuarteo * r.Medias
            : parametros.TarifaCuarteo * kgCuarteado, 2);

        // 4) Costo de producción: mano de obra (Anatómico) a razón de su precio sobre los KG noble —
        //    el total por media del documento es REFERENCIAL, no se usa de fórmula.
        r.ImporteProduccion = decimal.Round(kgNoble * parametros.ManoObra.Anatomico, 2);

        // 5) Totales y costos derivados.
        r.ImporteTotal = r.ImporteHacienda + r.ImporteFletePrimario + r.ImporteCuarteo + r.ImporteProduccion;
        // With no carcass or noble kilos, the per-kilo costs come out as 0 rather than dividing by
        // zero.
        r.CostoKgCanal = kgCanal > 0 ? decimal.Round(r.ImporteHacienda / kgCanal, 2) : 0;
        r.CostoKgGancho = kgCanal > 0 ? decimal.Round((r.ImporteHacienda + r.ImporteFletePrimario) / kgCanal, 2) : 0;
        r.CostoKgNoble = kgNoble > 0 ? decimal.Round(r.ImporteTotal / kgNoble, 2) : 0;
        // Noble yield as a percentage of live weight; for the example above, 1596 / 4000 = 39.9.
        r.RendimientoNoble = kgPie > 0 ? decimal.Round(kgNoble / kgPie * 100, 2) : 0;

        return r;
    }

    /// <summary>Importe del modo "En pie": primero se lleva el vivo según el desbaste
    /// (el costo de los kilos que se manejaron y no terminaron en media), después la comisión
    /// de compra. El precio $/kg vivo es el de la simulación; si no viene, cae al de los
    /// parámetros de compra en pie.</summary>
    private static decimal ImporteEnPie(FaenaParametrosCosteoDTO parametros, QuataTia.DTOs.Faenas.Costeo.SimulacionParametrosDTO entrada, decimal kgPie)
    {
        // A price of 0 or less in the simulation falls back to the purchase parameters.
        var precioVivo = entrada.PrecioKgVivo > 0
            ? entrada.PrecioKgVivo
            : parametros.CompraPie.PrecioKgVivo;
        // Shrink is taken off live weight before pricing: 4000 kg with 3% shrink is priced on 3880
        // kg.
        var vivoManejado = kgPie * (1 - parametros.CompraPie.DesbastePorcentaje / 100m);
        var bruto = vivoManejado * precioVivo;
        // Commission goes on top of the gross: 5% on 1000 gives 1050.
        var conComision = bruto * (1 + parametros.CompraPie.ComisionPorcentaje / 100m);
        return decimal.Round(conComision, 2);
    }
}
