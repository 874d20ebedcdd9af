using QuataTia.DTOs.ComprobantesNoCon;

namespace QuataTia.Calculators;

/// <summary>
/// Resumir líneas (espejo de <c>ResumirLineasExplosion</c> de WinformsClienteMELROVIK):
/// reduce las líneas elegidas a UNA sola, cargada en la línea principal (<paramref name="destino"/>).
///
/// Cada línea elegida (salvo la de destino) se transforma así:
/// <list type="bullet">
/// <item>si es el artículo de <paramref name="opciones"/>.<c>CodArtSobreFac</c> y el comprobante es de
///   ventas/compras (<paramref name="esVenCom"/>), queda con <c>NoImprime = true</c> y conserva su costo de reposición;</item>
/// <item>el resto acumula su costo de reposición (<c>costo × cantidad</c>) en el destino y lo deja en cero;</item>
/// <item>fuera de ventas/compras las líneas quedan con <c>NoImprime = false</c>;</item>
/// <item>el precio queda en cero y se recalcula el subtotal.</item>
/// </list>
/// El destino recibe: cantidad 1, precio = suma de subtotales, costo de reposición acumulado y
/// recálculo del subtotal.
/// </summary>
public static class ResumirLineasCalculo
{
    public static bool Resumir(
        IEnumerable<LineaCarritoConArticuloDTO> elegidas,
        LineaCarritoConArticuloDTO destino,
        NoConCalculoOptions opciones,
        bool esVenCom)
    {
        // The destination and lines without an article are left out, so the destination's own
        // subtotal is not added to the price.
        var resto = elegidas.Where(l => !ReferenceEquals(l, destino) && l.Articulo != null).ToList();
        // Returns false and changes nothing when there is nothing to merge or the destination has
        // no article.
        if (resto.Count == 0 || destino.Articulo == null) return false;

        decimal precio = 0m;
        decimal reposicion = 0m;
        foreach (LineaCarritoConArticuloDTO linea in resto)
        {
            // Precio del conjunto: el subtotal de la línea.
            precio += linea.Subtotal;

            bool esArticuloSobreFac = !string.IsNullOrEmpty(opciones.CodArtSobreFac)
                && string.Equals(linea.Articulo.CodigoArticulo?.Trim(), opciones.CodArtSobreFac.Trim(),
                    StringComparison.OrdinalIgnoreCase);
            if (esArticuloSobreFac)
            {
                // En ventas/compras la línea del artículo sobre factura no se imprime.
                if (esVenCom) linea.NoImprime = true;
            }
            else
            {
                // Salvo el artículo sobre factura, cada línea acumula su reposición en el destino y la vacía.
                reposicion += linea.Articulo.CostoReposicion * linea.Cantidad;
                // The over-invoice item keeps its replacement cost, and that cost is not added to
                // the destination.
                linea.Articulo.CostoReposicion = 0m;
            }
            // Fuera de ventas/compras las líneas resumidas se siguen imprimiendo.
            if (!esVenCom) linea.NoImprime = false;

            linea.Articulo.PrecioUnitario = 0;
            linea.Articulo.PrecioFinal = 0;
            NoConCalculoMotor.CalcSubTot(linea, opciones);
        }

        // Quantity 1 with price = the sum of subtotals makes the destination's subtotal match the
        // merged lines, for example 150 + 50 gives 200.
        destino.Cantidad = 1m;
        destino.Articulo.PrecioUnitario = precio;
        // The final price carries the sum only when final price is shown; otherwise it stays 0.
        destino.Articulo.PrecioFinal = opciones.MuestraPrecioFinal ? precio : 0m;
        destino.Articulo.CostoReposicion = reposicion;
        NoConCalculoMotor.CalcSubTot(destino, opciones);
        return true;
    }
}
