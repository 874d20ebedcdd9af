/*
 * Partes turns typed text into a (client, number) pair, or null when no number can be read.
 * PatronNrocom turns that pair into a LIKE pattern over the 12-digit NROCOM prefix.
 */
using SabioAPI.Services.Comprobantes;

namespace Sabio.Tests.SabioAPI;

// Voucher numbers typed by the user (NumeroComprobante): split into client (point of sale) and number, and the NROCOM pattern.
public class NumeroComprobanteTests
{
    [Fact]
    public void Doce_digitos_son_cliente_y_numero()
        => Assert.Equal((3, 42L), NumeroComprobante.Partes("000300000042A"));

    [Fact]
    public void Dos_bloques_separan_cliente_y_numero()
        => Assert.Equal((7, 123L), NumeroComprobante.Partes("0007-00000123"));

    [Fact]
    public void Un_numero_solo_no_tiene_cliente_y_sin_digitos_no_hay_numero()
    {
        Assert.Equal(((int?)null, 55L), NumeroComprobante.Partes("55"));
        Assert.Null(NumeroComprobante.Partes("sin numero"));
        // Nine digits with no separator fit neither form, so there is no pair at all.
        Assert.Null(NumeroComprobante.Partes("123456789"));
    }

    [Fact]
    public void Patron_deja_libre_el_cliente_cuando_no_se_dio()
    {
        // A missing client becomes four '_' wildcards. The number is padded to eight digits, and
        // '%' matches the letter that follows.
        Assert.Equal("____00000123%", NumeroComprobante.PatronNrocom((null, 123)));
        Assert.Equal("000700000123%", NumeroComprobante.PatronNrocom((7, 123)));
    }
}
