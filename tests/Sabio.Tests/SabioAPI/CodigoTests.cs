/*
 * Checks that InvestigadorDeCodigo, given a source whose Copia is null, returns an empty
 * explanation and an error that carries the source's Estado text.
 */
using RalbeTia.Sdk.Codigo;
using SabioAPI.RalbeTia.Codigo;

namespace Sabio.Tests.SabioAPI;

// El investigador de código no contesta sin una copia del código: dice por qué.
public class CodigoTests
{
    /// <summary>
    /// Reports no copy and a fixed Estado string, which the test then looks for in the error.
    /// </summary>
    private sealed class SinCopia : ICodigoFuente
    {
        public CopiaDeCodigo? Copia => null;
        public string Estado => "bajando la primera copia";
        public string Mapa => string.Empty;
    }

    [Fact]
    public async Task SinCopiaDelCodigoNoSeInvestigaYSeDiceElEstado()
    {
        var respuesta = await new InvestigadorDeCodigo(new SinCopia(), [], null!, null!)
            .InvestigarAsync("¿Quién lee la clave STOCKNEG?", null, CancellationToken.None);

        Assert.Equal(string.Empty, respuesta.Explicacion);
        Assert.Contains("bajando la primera copia", respuesta.Error);
    }
}
