/*
 * Checks ConfiguracionEmpresasService against in-memory configuration: how a
 * Settings:Empresas:<alias> section becomes an EmpresaConfig, which engine and port apply by
 * default, and which aliases appear at login.
 */
using Microsoft.Extensions.Configuration;
using SabioAPI.GlobalUsings;
using SabioAPI.Services;

namespace Sabio.Tests.SabioAPI;

public class ConfiguracionEmpresasTests
{
    private static ConfiguracionEmpresasService Servicio(Dictionary<string, string?> valores)
        => new(new ConfigurationBuilder().AddInMemoryCollection(valores).Build());

    [Fact]
    public void Lee_cada_empresa_de_Settings_Empresas_por_alias_en_minusculas()
    {
        var svc = Servicio(new()
        {
            ["Settings:Empresas:Demo:Nombre"] = "Demo SA",
            ["Settings:Empresas:Demo:server"] = "db.local",
            ["Settings:Empresas:Demo:database"] = "/datos/demo.fdb",
            ["Settings:Empresas:Demo:user"] = "sysdba",
            ["Settings:Empresas:Demo:pass"] = "clave",
            ["Settings:Empresas:Demo:port"] = "3051",
        });

        // Configuration keys are case-insensitive, so 'DEMO' finds the 'Demo' section; the result
        // carries the alias in lower case and reads the lower-case server, database, user, pass
        // and port keys.
        EmpresaConfig c = svc.ObtenerConfigPorAlias("DEMO");
        Assert.NotNull(c);
        Assert.Equal("demo", c.Alias);
        Assert.Equal("Demo SA", c.Nombre);
        Assert.Equal("db.local", c.Server);
        Assert.Equal("/datos/demo.fdb", c.Database);
        Assert.Equal("sysdba", c.User);
        Assert.Equal("clave", c.Pass);
        Assert.Equal(3051, c.Port);
        // With no Motor key the engine is Firebird.
        Assert.Equal(MotorBase.Firebird, c.Motor);
        // An alias with no section returns null.
        Assert.Null(svc.ObtenerConfigPorAlias("otra"));
    }

    [Fact]
    public void Motor_Postgres_toma_el_puerto_5432_y_Firebird_el_3050_si_no_hay_puerto()
    {
        var svc = Servicio(new()
        {
            ["Settings:Empresas:pg:Motor"] = "PostgreSQL",
            ["Settings:Empresas:pg:database"] = "pg",
            ["Settings:Empresas:fb:Motor"] = "firebird",
            ["Settings:Empresas:fb:database"] = "fb",
        });

        // Neither section sets a port, so each gets its engine's default: 5432 for pg, 3050 for
        // fb.
        Assert.True(svc.ObtenerConfigPorAlias("pg").EsPostgres);
        Assert.Equal(5432, svc.ObtenerConfigPorAlias("pg").Port);
        Assert.False(svc.ObtenerConfigPorAlias("fb").EsPostgres);
        Assert.Equal(3050, svc.ObtenerConfigPorAlias("fb").Port);
        // Sin nombre, el nombre es el alias.
        Assert.Equal("pg", svc.ObtenerConfigPorAlias("pg").Nombre);
    }

    [Fact]
    public void Las_de_solo_consola_no_se_listan_en_el_login()
    {
        var svc = Servicio(new()
        {
            ["Settings:Empresas:a:database"] = "a",
            ["Settings:Empresas:b:database"] = "b",
            ["Settings:Empresas:b:SoloConsola"] = "true",
        });

        // The sort makes the check independent of listing order; only the login list drops the
        // alias with SoloConsola true.
        Assert.Equal(new[] { "a", "b" }, svc.ListarAliases().OrderBy(x => x));
        Assert.Equal(new[] { "a" }, svc.ListarAliasesLogin());
        Assert.True(svc.ObtenerConfigPorAlias("b").SoloConsola);
    }
}
