/*
 * Checks that a 13-character scale barcode with prefix 2 splits into the prefix plus a 5-digit
 * item code and a price with three decimals, read before the final check digit. For example,
 * 001250 reads as 1.25. A different prefix or length gives null.
 */
using QuataTia.Calculators;
using QuataTia.DTOs.Configuration;

namespace Sabio.Tests.QuataTia;

public class CodigoBalanzaLectorTests
{
    [Fact]
    public void Leer_separa_codigo_y_precio_con_tres_decimales_y_rechaza_otro_prefijo_o_largo()
    {
        var cfg = new CodigoBalanzaDTO { Prefijo = "2", LargoCodigo = 5, LargoDigitoVerificador = 1, LargoTotal = 13 };
        Assert.Equal(("212345", 1.25m), CodigoBalanzaLector.Leer("2123450012508", cfg)!.Value);
        Assert.Equal(("212345", 0.001m), CodigoBalanzaLector.Leer("212345001A508", cfg)!.Value);
        Assert.Null(CodigoBalanzaLector.Leer("3123450012508", cfg));
        Assert.Null(CodigoBalanzaLector.Leer("212345001250", cfg));
    }
}
