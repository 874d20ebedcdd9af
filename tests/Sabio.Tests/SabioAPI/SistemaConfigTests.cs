using SabioAPI.Services;

namespace Sabio.Tests.SabioAPI;

// Company configuration (SistemaConfigService): a voucher's COMPOR string holds KEY=value pairs and bare flags;
// price lists and withholdings read it through GetComporBool/GetComporInt. A key matches only as a whole word
// at its start (IMP is not FECIMP), a bare flag reads as on, and a numeric value is read as its number.
public class SistemaConfigTests
{
    [Fact]
    public void Compor_lee_claves_enteras_banderas_sueltas_y_numeros()
    {
        const string compor = "FECIMP=SI; BLOQSUBEPRE; LISXCLI=3";

        Assert.False(SistemaConfigService.GetComporBool(compor, "IMP"));
        Assert.True(SistemaConfigService.GetComporBool(compor, "bloqsubepre"));
        Assert.Equal(3, SistemaConfigService.GetComporInt(compor, "LISXCLI"));
        Assert.Equal(0, SistemaConfigService.GetComporInt(compor, "BLOQSUBEPRE"));
    }
}
