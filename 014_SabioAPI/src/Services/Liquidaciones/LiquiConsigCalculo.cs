using System.Globalization;
using QuataTia.DTOs.Liquidaciones;

namespace SabioAPI.Services.Liquidaciones;

/// <summary>
/// Lógica pura de la liquidación de ventas a consignación (GLiqui1/GLiqui2 del VB6).
/// Sin acceso a datos ni a sesión: recibe las listas de ventas y remitos cargadas y el
/// estado de selección, y devuelve la distribución y los totales. Es la implementación
/// del "CalculoDeComision" y del recálculo de partidas del VB6.
/// </summary>
public static class LiquiConsigCalculo
{
    private static readonly CultureInfo EsAr = CultureInfo.GetCultureInfo("es-AR");

    /// <summary>
    /// Aplica a las ventas y remitos de la consulta las selecciones guardadas en la sesión
    /// (incluidas / no liquida) y las exclusiones puntuales de remitos.
    /// </summary>
    public static List<LiquiVentaConsigDTO> AplicarExclusiones(
        List<LiquiVentaConsigDTO> ventas,
        List<LiquiRemitoConsigDTO> remitos,
        IReadOnlyCollection<LiquiLineaVentaRefDTO> incluidas,
        IReadOnlyCollection<LiquiLineaVentaRefDTO> excluidas,
        IReadOnlyCollection<int> remitosExcluidos)
    {
        var setIncluidas = incluidas.Select(r => (r.Asient, r.Reglon)).ToHashSet();
        var setExcluidas = excluidas.Select(r => (r.Asient, r.Reglon)).ToHashSet();
        var remExc = remitosExcluidos.ToHashSet();

        foreach (var v in ventas)
        {
            // Only sets flags to true; flags already set on the DTOs are never cleared here.
            if (setIncluidas.Contains((v.Asient, v.Reglon))) v.Incluida = true;
            if (setExcluidas.Contains((v.Asient, v.Reglon))) v.NoLiquida = true;
        }
        foreach (var r in remitos.Where(r => remExc.Contains(r.Numint)))
            r.NoLiquida = true;

        // Líneas marcadas "incluida" primero (prevalecen en el reparto del raleo).
        if (setIncluidas.Count > 0)
        {
            var marcadas = ventas.Where(v => v.Incluida).ToList();
            // Marked lines keep their relative order ahead of the rest; the list returned is new,
            // and the caller must use it instead of the original.
            marcadas.AddRange(ventas.Where(v => !v.Incluida));
            return marcadas;
        }
        return ventas;
    }

    /// <summary>
    /// Recálculo completo: aplica a los remitos y a las ventas no liquidadas el porcentaje
    /// de comisión sugerido, partiendo la última línea que excede (GLiqui2, rama personalizada).
    /// </summary>
    public static LiquiConsigResultado Calcular(
        List<LiquiVentaConsigDTO> ventas,
        List<LiquiRemitoConsigDTO> remitos,
        decimal comision,
        decimal porcenMas,
        bool conCae)
    {
        var sugerido = CalculoDeComision(ventas, remitos, porcenMas);

        var totVen = 0m;
        var totRem = 0m;
        var kiloRem = 0m;
        var kiloVen = 0m;
        var kilosPedidoVen = 0m;
        var neutroVen = 0m;
        var hayCodAfiEnCero = false;
        var avisos = new List<string>();
        string? pie = null;

        if (remitos.Count > 0 && ventas.Count > 0)
        {
            foreach (var r in remitos.Where(r => !r.NoLiquida).OrderBy(r => r.Fecha))
            {
                var saldo = r.SaldoALiquidar;
                var acum = 0m;

                for (var i = 0; i < ventas.Count; i++)
                {
                    var v = ventas[i];
                    if (v.NoLiquida) continue;

                    if (!hayCodAfiEnCero && conCae && CodigoAfiEnCero(v.Codafi))
                    {
                        hayCodAfiEnCero = true;
                        avisos.Add("Se encontró el producto: " + v.Articulo + " sin código de AFIP asignado.");
                    }

                    // The AFIP code check above runs before this skip, so lines already applied or
                    // with zero balance still raise the warning, and only the first one found is
                    // reported.
                    if (v.RemitoAplicado != 0 || v.Saldo == 0) continue;

                    var porc = 0m;
                    if (acum + v.Saldo != 0)
                        porc = Math.Round((1 - saldo / (acum + v.Saldo)) * 100, 2);

                    // A negative running total (credit lines) is always taken whole, whatever the
                    // percentage, so the remito keeps absorbing lines.
                    if (porc < comision || acum + v.Saldo < 0)
                    {
                        // La venta entra entera hasta agotar el remito.
                        acum += v.Saldo;
                        v.RemitoAplicado = r.Numint;
                        v.ALiquidar = v.Saldo;
                        v.Saldo = 0;
                        if (v.Preuni != 0)
                        {
                            v.Cantidad = v.ALiquidar / v.Preuni;
                            kilosPedidoVen += v.Cantidad;
                            neutroVen += v.ALiquidar;
                        }
                    }
                    else
                    {
                        // La venta se ralea y se parte la fila.
                        var calc = 0m;
                        if (porc > comision)
                            calc = acum + v.Saldo - saldo / (1 - comision / 100);
                        if (calc > 0)
                            ventas.Insert(i + 1, Partida(v, calc));
                        else
                            calc = 0;

                        v.RemitoAplicado = r.Numint;
                        v.ALiquidar = v.Saldo - calc;
                        acum += v.ALiquidar;
                        v.Saldo = 0;
                        r.Liquida = true;

                        totVen += acum;
                        if (v.Preuni != 0)
                            v.Cantidad = v.ALiquidar / v.Preuni;
                        if (r.Preuni != 0)
                            kiloRem += r.SaldoALiquidar / r.Preuni;
                        // Only a line that reaches the commission closes the remito; if the lines
                        // run out first, Liquida stays false and the remito counts as incomplete.
                        break; // siguiente remito
                    }
                }

                // saldo was captured before the loop, so totRem adds the remito's full balance
                // only when it closed.
                if (r.Liquida) totRem += saldo;
            }

            // GLiqui1: un remito incompleto deja su venta asociada fuera del cálculo.
            var incompletos = remitos.Where(r => !r.Liquida).Select(r => r.Numint).ToHashSet();
            // Lines never applied, or applied to a remito that never reached the commission, are
            // all marked NoLiquida, so kiloVen below only counts lines from closed remitos.
            foreach (var v in ventas.Where(v => v.RemitoAplicado == 0 || incompletos.Contains(v.RemitoAplicado)))
                v.NoLiquida = true;

            if (ventas.All(v => v.NoLiquida))
                pie = $"No hay ventas suficientes. {kilosPedidoVen.ToString("N2", EsAr)} kilos. ({neutroVen.ToString("C", EsAr)})";

            kiloVen = ventas.Where(v => !v.NoLiquida).Sum(v => v.Cantidad);
        }

        return new LiquiConsigResultado
        {
            TotVen = Math.Round(totVen, 2),
            TotRem = Math.Round(totRem, 2),
            KiloVen = Math.Round(kiloVen, 2),
            KiloRem = Math.Round(kiloRem, 2),
            Sugerido = sugerido,
            HayCodAfiEnCero = hayCodAfiEnCero,
            Avisos = avisos,
            Pie = pie
        };
    }

    /// <summary>
    /// Totales de la consulta sin recalcular (GLiqui1, al consultar).
    /// </summary>
    public static LiquiConsigResultado TotalesDeConsulta(
        List<LiquiVentaConsigDTO> ventas,
        List<LiquiRemitoConsigDTO> remitos)
    {
        var hayDatos = ventas.Count > 0 && remitos.Count > 0;
        // Query totals use Neto, ALiquidar, Cantidad and Cantid as loaded, without distribution;
        // if either list is empty, all four are zero.
        var totRem = hayDatos ? Math.Round(remitos.Sum(r => r.Neto), 2) : 0m;
        var totVen = hayDatos ? Math.Round(ventas.Sum(v => v.ALiquidar), 2) : 0m;
        var kiloVen = hayDatos ? Math.Round(ventas.Sum(v => v.Cantidad), 2) : 0m;
        var kiloRem = hayDatos ? Math.Round(remitos.Sum(r => r.Cantid), 2) : 0m;
        return new LiquiConsigResultado { TotVen = totVen, TotRem = totRem, KiloVen = kiloVen, KiloRem = kiloRem };
    }

    /// <summary>
    /// Condición por la que la liquidación está deshabilitada (el texto del ToolTip del VB6),
    /// o null si se puede liquidar.
    /// </summary>
    public static string? MotivoNoLiquida(LiquiConsigResultado r, decimal porcenMas, bool conCae, out string? titulo)
    {
        titulo = null;
        // Checked first so that the missing AFIP code message takes priority over every total or
        // kilo condition.
        if (r.HayCodAfiEnCero && conCae)
            return "Hay códigos de productos sin código de corte AFIP. No podrá continuar.";
        if (r.TotRem == 0 || r.TotVen == 0)
            return "Necesita valores de ventas y remitos para liquidar.";
        if (r.TotRem >= r.TotVen)
            return "Necesita ventas mayores al valor de los remitos para liquidar.";
        if (Math.Round(PorcentajeComision(r), 2) < 0)
            return "El porcentaje de comisión debe ser mayor a cero.";
        if (Math.Round(r.TotVen - r.TotRem, 2) < 0)
            return "La comisión debe ser mayor a cero.";

        // Tolerance band around remito kilos. Example: KiloRem 1000 and porcenMas 5 give 950.00 to
        // 1050.00.
        var kMin = Math.Round(r.KiloRem * (1 - porcenMas / 100), 2);
        var kMax = Math.Round(r.KiloRem * (1 + porcenMas / 100), 2);
        if (r.KiloVen < kMin || r.KiloVen > kMax)
        {
            // titulo is set only when the kilo check fails, and it shows the difference in es-AR
            // format.
            titulo = r.KiloRem > r.KiloVen ? "Faltan " + (r.KiloRem - r.KiloVen).ToString("N2", EsAr) : "Sobran " + (r.KiloVen - r.KiloRem).ToString("N2", EsAr);
            return $"La cantidad de kilos de venta deben estar entre {kMin.ToString(EsAr)} y {kMax.ToString(EsAr)} (+/- {porcenMas.ToString(EsAr)}%).";
        }
        return null;
    }

    public static decimal PorcentajeComision(LiquiConsigResultado r) =>
        r.TotVen != 0 ? Math.Round((1 - r.TotRem / r.TotVen) * 100, 6) : 0m;

    /// <summary>
    /// Porcentaje de comisión sugerido (la función CalculoDeComision del VB6): reparto en
    /// kilos por remitos y en neto por ventas, y la comisión sugerida es la diferencia.
    /// </summary>
    private static decimal CalculoDeComision(List<LiquiVentaConsigDTO> ventas, List<LiquiRemitoConsigDTO> remitos, decimal porcenMas)
    {
        var vSel = ventas.Where(v => !v.NoLiquida).OrderBy(v => v.Fecha).ToList();
        var kiloVen = vSel.Where(v => v.Preuni != 0).Sum(v => v.Saldo / v.Preuni);
        var rMin = 1 - porcenMas / 100;
        var rMax = 1 + porcenMas / 100;

        var totRMinimo = 0m;
        var kiloRem = 0m;
        foreach (var r in remitos.Where(x => !x.NoLiquida).OrderBy(x => x.Fecha))
        {
            var kRem = r.Preuni != 0 ? r.SaldoALiquidar / r.Preuni : 0m;
            // Remitos are added in date order only while sales kilos still exceed the remito kilos
            // reduced by the tolerance, so the minimum remito total is matched to what the sales
            // can cover.
            if (kiloVen <= (kiloRem + kRem) * rMin) break;
            kiloRem += kRem;
            totRMinimo += r.SaldoALiquidar;
        }

        kiloVen = 0;
        var totVMaximo = 0m;
        foreach (var v in vSel)
        {
            if (v.Preuni != 0)
                kiloVen += v.Saldo / v.Preuni;
            totVMaximo += v.Saldo;

            // Stops at the first sale that passes the lower kilo limit; any kilos over the upper
            // limit are taken off at that line's unit price.
            if (kiloVen > kiloRem * rMin)
            {
                if (kiloVen > kiloRem * rMax)
                    totVMaximo -= v.Preuni * (kiloVen - kiloRem * rMax);
                break;
            }
        }

        // Example: totRMinimo 900 and totVMaximo 1000 suggest 10.00%; returns 0 when there are no
        // sale totals.
        return totVMaximo != 0 ? Math.Round((1 - totRMinimo / totVMaximo) * 100, 2) : 0m;
    }

    /// <summary>Nueva fila (copia de la venta) para raleo parcial + remanente (GLiqui2).</summary>
    private static LiquiVentaConsigDTO Partida(LiquiVentaConsigDTO v, decimal saldo) => new()
    {
        Asient = v.Asient,
        Reglon = v.Reglon,
        Fecha = v.Fecha,
        Compro = v.Compro,
        Nrocom = v.Nrocom,
        Nombre = v.Nombre,
        Articulo = v.Articulo,
        Descri = v.Descri,
        Preuni = v.Preuni,
        Neto = v.Neto,
        Saldo = saldo,
        ALiquidar = 0,
        Cantidad = v.Cantidad,
        RemitoAplicado = 0,
        NoLiquida = v.NoLiquida,
        LineaPartida = true,
        Incluida = v.Incluida,
        Codafi = v.Codafi
    };

    /// <summary>Código AFIP cero o no numérico = "no declarado" (criterio del VB6).</summary>
    internal static bool CodigoAfiEnCero(string? codafi) =>
        !int.TryParse(codafi?.Trim(), out var n) || n == 0;
}
