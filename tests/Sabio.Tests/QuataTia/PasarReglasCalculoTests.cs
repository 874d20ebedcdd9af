/*
 * Tests the helpers that turn rule lines into a document: filtering applied quantities, joining
 * the source reference, reading the header discount and dispatch number, and building a cart line
 * from a rule.
 */
using QuataTia.Calculators;
using QuataTia.DTOs.ComprobantesNoCon;

namespace Sabio.Tests.QuataTia;

public class PasarReglasCalculoTests
{
    /// <summary>
    /// Builds a rule line with a source voucher, number, applied quantity and the marked-origin
    /// flag.
    /// </summary>
    private static ReglaLineaDTO R(string compro, int numero, decimal aplica, bool marcado = false) =>
        new() { Compro = compro, Numero = numero, Aplica = aplica, OrigenMarcado = marcado };

    [Fact]
    public void FiltrarAplicadas_recorta_los_ceros_salvo_los_del_mismo_origen_con_pasaCero()
    {
        // b matches a's origin once trimmed and compared ignoring case; c has no nonzero line in
        // its origin; d is marked.
        var a = R("PW2", 1, 2m); var b = R(" pw2", 1, 0m); var c = R("PW2", 2, 0m); var d = R("PW2", 3, 0m, true);
        // By default every zero quantity is dropped. With pasaCero, zeros survive when their
        // origin has an applied line or is marked.
        Assert.Equal(new[] { a }, PasarReglasCalculo.FiltrarAplicadas(new[] { a, b, c, d }));
        Assert.Equal(new[] { a, b, d }, PasarReglasCalculo.FiltrarAplicadas(new[] { a, b, c, d }, pasaCero: true));
        // Quantities round to four decimals with midpoints away from zero, symmetrically for
        // negatives.
        Assert.Equal(2.0001m, PasarReglasCalculo.CantidadAplicada(R("PW2", 1, 2.00005m)));
        Assert.Equal(-2.0001m, PasarReglasCalculo.CantidadAplicada(R("PW2", 1, -2.00005m)));
    }

    [Fact]
    public void ArmarObsolmedornPrefijo_une_los_comprobantes_sin_repetir()
    {
        var reglas = new[]
        {
            new ReglaLineaDTO { Compro = "PW2", Nrocom = "001387", Observ = "A" },
            new ReglaLineaDTO { Compro = "PW2", Nrocom = "001387 ", Observ = "A" },
            new ReglaLineaDTO { Compro = "PW2", Nrocom = "001512", Observ = "B" },
        };
        // Voucher numbers are trimmed before duplicates are removed, and parts are joined with a
        // slash. Passing true leaves out the observation in brackets.
        Assert.Equal("PW2-001387 (A) / PW2-001512 (B)", PasarReglasCalculo.ArmarObsolmedornPrefijo(reglas, false));
        Assert.Equal("PW2-001387 / PW2-001512", PasarReglasCalculo.ArmarObsolmedornPrefijo(reglas, true));
    }

    [Fact]
    public void CompletarCabecera_toma_el_strdes_solo_si_pordes_viene_en_cero()
    {
        var res = new AplicarReglasResponse();
        // A zero PordesCab falls back to parsing StrdesCab with a dot decimal, and a blank Nrodes
        // gives a null dispatch number.
        PasarReglasCalculo.CompletarCabecera(res, new ReglaLineaDTO { PordesCab = 0m, StrdesCab = "10.5", Nrodes = "  " });
        Assert.Equal(10.5m, res.DescuentoGeneralPorcentaje);
        Assert.Null(res.NroDespacho);
        // A nonzero PordesCab wins over the string.
        PasarReglasCalculo.CompletarCabecera(res, new ReglaLineaDTO { PordesCab = 5m, StrdesCab = "10" });
        Assert.Equal(5m, res.DescuentoGeneralPorcentaje);
    }

    [Fact]
    public void CrearLinea_arma_la_linea_con_precio_final_y_origen_de_asiento()
    {
        var r = new ReglaLineaDTO { Codart = " A1 ", Preuni = 100m, Iva = 21m, Aplica = 3m, Reglon = 2, Asient = 77 };
        // The code is trimmed and PrecioFinal adds the 21% VAT. The subtotal is 100 × 3 without
        // VAT, and Presen defaults to 1. Asient and Reglon become the line's origin entry and row.
        var l = PasarReglasCalculo.CrearLinea(r, new NoConCalculoOptions());
        Assert.Equal("A1", l.Articulo.CodigoArticulo);
        Assert.Equal(121m, l.Articulo.PrecioFinal);
        Assert.Equal(3m, l.Cantidad);
        Assert.Equal(300m, l.Subtotal);
        Assert.Equal(1m, l.Presen);
        Assert.Equal(77, l.CtrAsiOrigen);
        Assert.Equal((short)2, l.CtrRegOrigen);
    }
}
