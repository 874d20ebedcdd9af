using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Configuration;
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

    // The bulk call (Búho's operators, the assistant's users) reads each user's own grants, as the single-user call does.
    [Fact]
    public async Task Los_permisos_de_varios_usuarios_traen_lo_otorgado_a_cada_uno()
    {
        var fabrica = await AutoasientoOrdenConciliacionTests.BaseAsync("sabio_test_sistema_permisos", @"SET session_replication_role = replica;
            INSERT INTO usuarios (numero, login, nombre, esroot, deposi, habili) VALUES (2, 'caja', 'Cajero', 0, 1, 0);
            INSERT INTO usecase (codigo, descri, label, bloque) VALUES ('VENTAS', 'Ventas', 'Ventas', 0), ('COMPRAS', 'Compras', 'Compras', 0);
            INSERT INTO perusuarios (numero, casous, habili) VALUES (2, 'VENTAS', 1);");
        var sistema = new SistemaConfigService(AutoasientoOrdenConciliacionTests.ConAlias(), fabrica,
            new CacheService(new MemoryCache(new MemoryCacheOptions())), new PkSequenceService(), new ConfigurationBuilder().Build());

        var permisos = await sistema.GetPermisosDeUsuariosAsync("demo", ["VENTAS"]);

        Assert.Equal(new Dictionary<string, bool> { ["VENTAS"] = true }, permisos[2]);
    }
}
