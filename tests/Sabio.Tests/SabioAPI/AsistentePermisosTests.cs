using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using SabioAPI.RalbeTia;
using SabioAPI.RalbeTia.Documentos;
using SabioAPI.RalbeTia.Memoria;

namespace Sabio.Tests.SabioAPI;

/// <summary>The assistant's permission scope: who may look into another company's base, whose personal memory a session reaches, and the model's sabio-view JSON read as written.</summary>
public class AsistentePermisosTests
{
    private static IConfiguration Config(params string[] aliases) => new ConfigurationBuilder()
        .AddInMemoryCollection(aliases.Select((a, i) => new KeyValuePair<string, string?>($"{EmpresasConsultaCruzada.Clave}:{i}", a)))
        .Build();

    [Fact]
    public void Consulta_cruzada_solo_seldetia_sin_lista_y_las_listadas_con_ella()
    {
        Assert.True(EmpresasConsultaCruzada.Permite(Config(), " SELDETIA "));
        Assert.False(EmpresasConsultaCruzada.Permite(Config(), "cliente1"));
        Assert.False(EmpresasConsultaCruzada.Permite(Config(), "  "));

        var lista = Config("grupo1", "grupo2");
        Assert.True(EmpresasConsultaCruzada.Permite(lista, "Grupo2"));
        Assert.False(EmpresasConsultaCruzada.Permite(lista, "seldetia"));   // a written list replaces the default
    }

    [Fact]
    public void Administracion_la_tiene_el_supervisor_o_la_empresa_de_consulta_cruzada()
    {
        Assert.True(RalbeTiaCapabilityCodes.AdministracionPermitida(Config(), "cliente1", supervisor: true));
        Assert.True(RalbeTiaCapabilityCodes.AdministracionPermitida(Config(), "seldetia", supervisor: false));
        Assert.False(RalbeTiaCapabilityCodes.AdministracionPermitida(Config(), "cliente1", supervisor: false));
    }

    [Fact]
    public void Memoria_personal_por_el_numero_del_claim_UserId_y_0_sin_el()
    {
        static IHttpContextAccessor Con(params Claim[] claims) => new HttpContextAccessor
        {
            HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity(claims, "test")) }
        };

        Assert.Equal(7, MemoriaSesion.Numero(Con(new Claim("UserId", "7"))));
        Assert.Equal(0, MemoriaSesion.Numero(Con(new Claim("UserId", "siete"))));
        Assert.Equal(0, MemoriaSesion.Numero(Con()));
        Assert.Equal(0, MemoriaSesion.Numero(new HttpContextAccessor()));
    }

    [Fact]
    public void Vista_del_modelo_sin_cercas_ni_comillas_tipograficas()
    {
        Assert.Equal("{\"kind\":\"kpi\"}", AgentViewJson.Reparar("```sabio-view\n{\u201Ckind\u201D:\u201Ckpi\u201D}\n```"));
        Assert.Equal("sin objeto", AgentViewJson.Reparar("sin objeto"));
        Assert.Equal(string.Empty, AgentViewJson.Reparar(null));
    }
}
