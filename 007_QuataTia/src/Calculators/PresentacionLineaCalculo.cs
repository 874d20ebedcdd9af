using System.Globalization;
using QuataTia.DTOs.ComprobantesNoCon;
using QuataTia.DTOs.Configuration;

namespace QuataTia.Calculators;

/// <summary>
/// Lógica de presentación (bultos/cajas, columna del WinForms) y pie de totales.
/// Replica <c>Productos_Carrito.ColumnPresen1</c>, <c>CalcSubTot</c>, <c>alCargarArticulo</c>,
/// <c>b_Add_Click</c> y <c>InformaFilesPies</c> de SabioComercial.
/// </summary>
public static class PresentacionLineaCalculo
{
    public static ModoPresentacion Modo(ComprobanteConfigDTO? config)
    {
        // The unit column takes priority over pack mode; it needs both a nonzero unit and a
        // non-blank name.
        if (config is null) return ModoPresentacion.Ninguna;
        if (config.MuestraColumnaEnUnidad != 0 &&
            !string.IsNullOrWhiteSpace(config.MuestraColumnaEnUnidad_Nombre))
            return ModoPresentacion.Unidad;
        if (config.AceptaCantidadDePresentacion)
            return config.CargaPrecioXBulto ? ModoPresentacion.BultosConPrecio : ModoPresentacion.Bultos;
        return ModoPresentacion.Ninguna;
    }

    /// <summary>
    /// Unidades de presentación del artículo (<c>CANTIDAD_UNIDADES_X_PRESENTACION</c>; 0 ⇒ 1).
    /// </summary>
    public static decimal UnidadesPorBultoDelArticulo(LineaArticuloDTO? articulo)
    {
        // A zero value is treated as 1, so multiplying and dividing by units per pack never gives
        // zero from a missing value.
        if (articulo is not null && articulo.UnidadesPresentacion != 0)
            return articulo.UnidadesPresentacion;
        return 1m;
    }

    public static bool EsDeLaUnidad(LineaCarritoConArticuloDTO linea, short unidadColumna)
    {
        if (unidadColumna == 0) return false;
        // When there is no article the comparison is null against a number and gives false.
        return (int?)linea.Articulo?.Unidad == (int)unidadColumna;
    }

    // Helpers de rendering E3/R3 (Documento En Pantalla)

    /// <summary>Cajas para VDPW870 <c>ImporteCaja</c> (React <c>CAJAS</c>).</summary>
    public static decimal Cajas(LineaCarritoConArticuloDTO linea, short unidadColumna) =>
        EsDeLaUnidad(linea, unidadColumna) ? linea.Presen : linea.Cantidad;

    /// <summary>
    /// Kilos para VDPW870 <c>PesoTotal</c> (React <c>KILOS</c>), replica run-mode
    /// <c>VDPW870Request.CalcularPesoTotal(DetallePW2)</c> usando los campos tipados de la línea.
    /// </summary>
    public static decimal Kilos(LineaCarritoConArticuloDTO linea, short unidadColumna) =>
        EsDeLaUnidad(linea, unidadColumna) ? linea.Cantidad : linea.Presen;

    /// <summary>Precio por bulto: unidades por bulto × precio unitario del artículo.</summary>
    public static decimal PrecioPorBulto(LineaCarritoConArticuloDTO linea) =>
        linea.UnidadesPorBulto * (linea.Articulo?.PrecioUnitario ?? 0);

    // ── Cálculo (Productos_Carrito.CalcSubTot) ───────────────────────────────

    public static void AlCargarArticulo(LineaCarritoConArticuloDTO linea, ComprobanteConfigDTO config,
        bool porCantid1, bool desdeBalanza = false)
    {
        ModoPresentacion modo = Modo(config);
        if (modo == ModoPresentacion.Ninguna) return;

        linea.UnidadesPorBulto = UnidadesPorBultoDelArticulo(linea.Articulo);

        if (modo == ModoPresentacion.Unidad)
        {
            short unidadColumna = config.MuestraColumnaEnUnidad;
            if (!EsDeLaUnidad(linea, unidadColumna))
            {
                // When the article is outside the column unit, Presen holds the total units: for
                // 12 per pack × 3 the result is 36.
                linea.Presen = linea.UnidadesPorBulto * linea.Cantidad;
                return;
            }
            // An item of the column unit keeps its Presen unless it comes from the scale, where it
            // counts as one box.
            if (desdeBalanza)
                linea.Presen = 1m;
            return;
        }

        // Modo Bultos: 1 bulto por defecto si está activado el parámetro de config.
        if (porCantid1)
            linea.Presen = 1m;
    }

    public static void TrasSumarCantidad(LineaCarritoConArticuloDTO linea, ComprobanteConfigDTO config)
    {
        if (Modo(config) != ModoPresentacion.Unidad) return;
        // Only lines outside the column unit recalculate Presen; lines in the unit keep the value
        // the user typed.
        if (EsDeLaUnidad(linea, config.MuestraColumnaEnUnidad)) return;
        linea.Presen = UnidadesPorBultoDelArticulo(linea.Articulo) * linea.Cantidad;
    }

    /// <summary>
    /// Carga el cálculo de presentación desde una regla de la recon (procesaReglas):
    /// la unidad de venta viene en la propia regla (<paramref name="regla"/>.<c>UNIDAD</c>) y el <c>presen</c>
    /// llega resuelto como cajas que movieron el stock, independientemente de si el comprobante destino usa la
    /// columna de presentación. <paramref name="unidadColumna"/> = 0 significa que esta consulta/recon no
    /// trabaja por unidad: la cantidad va en unidades de factura y <c>presen</c> es informativo (cajas) >= 1.
    /// </summary>
    public static void DesdeRegla(LineaCarritoConArticuloDTO linea, ReglaLineaDTO regla, short unidadColumna)
    {
        // CANTIDAD_UNIDADES_X_PRESENTACION: de la regla (unipre) o, si no viene, del artículo del catálogo.
        decimal unidadesPorBulto = regla.Unipre is > 0m ? regla.Unipre.Value : UnidadesPorBultoDelArticulo(linea.Articulo);
        linea.UnidadesPorBulto = unidadesPorBulto;
        if (unidadColumna != 0)
        {
            var unidadLinea = regla.Unidad ?? linea.Articulo?.Unidad;
            // Example: with 6 per pack, a quantity of 4 and a different unit, Presen = 24; when
            // the unit matches, the rule's boxes are used as they are.
            linea.Presen = (int?)unidadLinea == unidadColumna ? regla.Presen : linea.Cantidad * unidadesPorBulto;
        }
        else
        {
            // Without a column unit Presen is only informative and never goes below 1 box when the
            // rule gives 0.
            linea.Presen = regla.Presen == 0 ? 1m : regla.Presen;
        }
    }

    /// <summary>"Unidades Por Bulto" al grabar WINPRODRYW7 (0 ⇒ 1): cantidad ÷ presentación.</summary>
    public static decimal UnidadesPorBultoGrabado(decimal cantid, decimal presen) =>
        cantid / (presen == 0 ? 1m : presen);

    // ── Pie (InformaFilesPies) ───────────────────────────────────────────────
    /// <param name="totalCajasComoCantidad"> <c>true</c>: el total de cajas se rotula "Cantidad" en lugar de "Total de cajas". </param>
    public static string Pie(IEnumerable<LineaCarritoConArticuloDTO> lineas, ComprobanteConfigDTO? config,
        bool totalCajasComoCantidad)
    {
        // Lines with zero quantity or no article code are left out of every count and sum in the
        // footer.
        var items = lineas
            .Where(l => l.Cantidad != 0 && !string.IsNullOrWhiteSpace(l.Articulo?.CodigoArticulo))
            .ToList();

        var partes = new List<string> { $"Total de líneas: {items.Count}" };

        // InformaFilesPies: bloque propio cuando el comprobante usa la columna de presentación por unidad (distinta de 0).
        if (config is { MuestraColumnaEnUnidad: not 0 })
        {
            short unidad = config.MuestraColumnaEnUnidad;
            decimal kilos = items.Sum(l => Kilos(l, unidad));
            decimal cajas = items.Sum(l => Cajas(l, unidad));
            partes.Add("Total de " + config.MuestraColumnaEnUnidad_Nombre?.Trim() + ": " + Numero(kilos));
            partes.Add((totalCajasComoCantidad ? "Cantidad" : "Total de cajas") + ": " + Numero(cajas));
            return string.Join(" · ", partes);
        }

        // Sin columna de presentación: mostrar cajas/bultos solo si el comprobante acepta cantidad de
        // presentación (FacturacionDirectaWF.InformaFilesPies).
        if (config?.AceptaCantidadDePresentacion == true)
            partes.Add("Cajas/Bultos: " + Numero(items.Sum(l => l.Presen)));

        partes.Add("Total de productos: " + Numero(items.Sum(l => l.Cantidad)));

        if (config?.MuestraPeso == true)
            partes.Add("Peso Total: " + Numero(items.Sum(l => (l.Articulo?.Peso ?? 0) * l.Cantidad)));

        return string.Join(" · ", partes);
    }

    /// <summary>
    /// Numbers are formatted for es-AR with up to 4 decimals: 1234.5 is written as "1.234,5".
    /// </summary>
    private static readonly CultureInfo CulturaAr = CultureInfo.GetCultureInfo("es-AR");
    private static string Numero(decimal valor) => valor.ToString("#,0.####", CulturaAr);
}
