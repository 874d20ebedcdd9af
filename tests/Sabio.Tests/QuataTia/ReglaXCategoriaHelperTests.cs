/*
 * Tests how a rule string picks per-category overrides of the document defaults.
 */
using QuataTia.Calculators;

namespace Sabio.Tests.QuataTia;

public class ReglaXCategoriaHelperTests
{
    /// <summary>
    /// Rules are split by semicolons and fields by colons, in this order: category, list, voucher,
    /// warehouse, valuation and report.
    /// </summary>
    private const string Reglas = "3:5:FAC:2:1:R9;7:0::0:0";

    [Fact]
    public void Resolver_pisa_los_defaults_con_la_regla_de_la_categoria()
    {
        // The arguments after the category are defaults: list 1, voucher PW2, warehouse 4 and
        // valuation 2. Category 3 replaces all of them and marks the warehouse as forced.
        var p = ReglaXCategoriaHelper.Resolver(Reglas, 3, 1, "PW2", 4, 2);
        Assert.Equal((short)5, p.Lista);
        Assert.Equal("FAC", p.Compro);
        Assert.Equal((short)2, p.Deposito);
        Assert.True(p.DepositoForzadoPorRegla);
        Assert.Equal((short)1, p.Valuac);
        Assert.Equal("R9", p.NroReporte);
    }

    [Fact]
    public void Resolver_conserva_los_defaults_que_la_regla_deja_en_cero_o_vacios()
    {
        var p = ReglaXCategoriaHelper.Resolver(Reglas, 7, 1, "PW2", 4, 2);
        Assert.Equal((short)1, p.Lista);
        Assert.Equal("PW2", p.Compro);
        Assert.Equal((short)4, p.Deposito);
        Assert.False(p.DepositoForzadoPorRegla);
        // Valuation is taken from the rule even when it is 0, replacing the default 2, unlike
        // list, voucher and warehouse.
        Assert.Equal((short)0, p.Valuac);

        // An unlisted or null category keeps every default.
        foreach (short? categoria in new short?[] { 9, null })
        {
            var d = ReglaXCategoriaHelper.Resolver(Reglas, categoria, 1, "PW2", 4, 2);
            Assert.Equal(((short)1, "PW2", (short?)4, (short)2), (d.Lista, d.Compro, d.Deposito, d.Valuac));
        }
    }
}
