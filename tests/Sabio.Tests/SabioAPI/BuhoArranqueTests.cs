/*
 * Checks which company connections the Búho app offers at startup, read from in-memory
 * configuration under Settings:Empresas. Only companies with BuhoPicking true that are not marked
 * SoloConsola may appear, each with its alias and configured name.
 */
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using SabioAPI.Services.BuhoV2;

namespace Sabio.Tests.SabioAPI;

/// <summary>Búho v2, arranque: qué conexiones (empresas) puede mostrar la app al entrar.</summary>
public class BuhoArranqueTests
{
    [Fact]
    public async Task Arranque_DevuelveSoloLasEmpresasConBuhoQueNoSonDeConsola()
    {
        // The consola entry enables BuhoPicking but is SoloConsola, and the sur entry has it
        // disabled. Neither may appear.
        IConfiguration config = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["Settings:Empresas:norte:Nombre"] = "Norte SA",
            ["Settings:Empresas:norte:Funciones:BuhoPicking"] = "true",
            ["Settings:Empresas:sur:Nombre"] = "Sur SRL",
            ["Settings:Empresas:sur:Funciones:BuhoPicking"] = "false",
            ["Settings:Empresas:consola:Funciones:BuhoPicking"] = "true",
            ["Settings:Empresas:consola:SoloConsola"] = "true",
        }).Build();
        var sesion = new ClaimsPrincipal(new ClaimsIdentity(new[] { new Claim("Alias", "norte"), new Claim("UserId", "5") }, "test"));
        // The session's alias claim is norte.
        var servicio = new BuhoArranqueService(new HttpContextAccessor { HttpContext = new DefaultHttpContext { User = sesion } }, config);

        var r = await servicio.ObtenerAsync();

        Assert.True(r.Success);
        // Exactly one connection must remain.
        var unica = Assert.Single(r.Conexiones);
        Assert.Equal(("norte", "Norte SA"), (unica.Alias, unica.Nombre));
    }
}
