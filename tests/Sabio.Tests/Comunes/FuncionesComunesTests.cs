/*
 * Pins by example the behaviour of shared helpers: checking a list of mail addresses, one-based
 * substrings, capitalising words, string encryption that can be reversed, and searching a text for
 * any of several words.
 */
using Comunes;

namespace Sabio.Tests.Comunes;

public class FuncionesComunesTests
{
    [Theory]
    [InlineData("ana@correo.example", true)]
    [InlineData("ana@correo.example; beto@correo.example", true)]
    [InlineData("ana@correo.example,beto@correo.example", true)]
    [InlineData("ana@correo.example;no-es-un-mail", false)]
    public void SonMailsValidos_acepta_listas_separadas_por_coma_o_punto_y_coma(string cadena, bool esperado)
    {
        string error = "";
        // The error text stays "" exactly when the list is valid, so a caller may test either the
        // result or the error. A space after the separator is accepted.
        Assert.Equal(esperado, FuncionesComunes.SonMailsValidos(cadena, ref error));
        Assert.Equal(esperado, error == "");
    }

    [Fact]
    public void Mid_cuenta_desde_uno_y_corta_al_final_del_texto()
    {
        // Start counts from 1, so 2 takes B, C and D; a length past the end stops at the end, and
        // start 0 gives "".
        Assert.Equal("BCD", FuncionesComunes.Mid("ABCDE", 2, 3));
        Assert.Equal("DE", FuncionesComunes.Mid("ABCDE", 4, 10));
        Assert.Equal("", FuncionesComunes.Mid("ABCDE", 0, 2));
        // With no length, everything from the start position to the end is returned.
        Assert.Equal("CDE", FuncionesComunes.Mid("ABCDE", 3));
    }

    [Fact]
    public void Proper_pone_mayuscula_despues_de_espacio_o_guion_bajo()
    {
        Assert.Equal("Juan Perez_Gomez", FuncionesComunes.Proper("jUAN pEREZ_gomez"));
    }

    [Fact]
    public void EncriptadorWS_recupera_la_clave_que_cifra()
    {
        string cifrada = EncriptadorWS.EncriptarCadena("Demo.2026");
        Assert.NotEqual("Demo.2026", cifrada);
        // Encrypting the same text twice gives the same result, so encrypted values can be
        // compared with each other.
        Assert.Equal(cifrada, EncriptadorWS.EncriptarCadena("Demo.2026"));
        Assert.Equal("Demo.2026", EncriptadorWS.DesEncriptarCadena(cifrada));
    }

    [Fact]
    public void AhoCorasickContains_encuentra_una_palabra_dentro_del_texto()
    {
        // The match ignores case: "anulada" is found in the upper-case text.
        Assert.True(FuncionesComunes.AhoCorasickContains("FACTURA ANULADA POR ERROR", new[] { "anulada", "borrador" }));
        Assert.False(FuncionesComunes.AhoCorasickContains("FACTURA EMITIDA", new[] { "anulada", "borrador" }));
    }
}
