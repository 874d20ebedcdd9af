/*
 * Exercises the videocall connection flow without a database or network. The OAuth helper is
 * configured in memory with a Microsoft client and a central URL, and each service gets only a
 * claims accessor and that helper. The tests check the authorization URL that Conectar builds and
 * that its state verifies back to the requesting user. They also check that a return whose state
 * names another origin is forwarded there, and that a pending connection is refused to a different
 * user.
 */
using System.Security.Claims;
using System.Web;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using SabioAPI.Services.Agenda;

namespace Sabio.Tests.SabioAPI;

/// <summary>La conexión de las videollamadas: el pedido firmado que sale, la vuelta que cae en otro servidor y quién confirma.</summary>
public class AgendaVideollamadasTests
{
    /// <summary>
    /// UrlCentral equals the API base the tests pass in, so a state whose o field names another
    /// origin is the case that gets forwarded.
    /// </summary>
    private static AgendaOAuth OAuth() => new(new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
    {
        ["Settings:Llave"] = "llave-de-prueba-videollamadas",
        ["Settings:Agenda:Videollamadas:Microsoft:ClientId"] = "id-teams",
        ["Settings:Agenda:Videollamadas:Microsoft:ClientSecret"] = "secreto",
        ["Settings:Agenda:Videollamadas:UrlCentral"] = "https://api.empresa.com.ar",
    }).Build(), null!);

    private static AgendaVideollamadasService Servicio(AgendaOAuth oauth, int usuario) => new(null!, new HttpContextAccessor
    {
        HttpContext = new DefaultHttpContext { User = new ClaimsPrincipal(new ClaimsIdentity([new Claim("Alias", "demo"), new Claim("UserId", usuario.ToString())], "test")) }
    }, null!, oauth, null!);

    [Fact]
    public void Conectar_Teams_arma_la_autorizacion_con_un_state_firmado_para_el_usuario()
    {
        var oauth = OAuth();
        // The second address is the API base that receives the return, and the third is the portal
        // page to come back to afterwards.
        var r = Servicio(oauth, 7).Conectar("teams", "https://api.empresa.com.ar", "https://portal.empresa.com.ar/agenda");

        Assert.True(r.Success);
        var query = HttpUtility.ParseQueryString(new Uri(r.Url!).Query);
        Assert.Equal("id-teams", query["client_id"]);
        // The redirect URI is the API base plus the provider's return path, so the provider sends
        // its code back to this API.
        Assert.Equal("https://api.empresa.com.ar/agenda/videollamadas/teams/volver", query["redirect_uri"]);
        // Verifying with the same helper shows the state was signed with the configured key and
        // still carries the provider and the user.
        var carga = oauth.Verificar(query["state"]);
        Assert.Equal("teams", carga!["p"]!.GetValue<string>());
        Assert.Equal(7, carga["u"]!.GetValue<int>());
    }

    [Fact]
    public void Conectar_rechaza_volver_a_un_sitio_ajeno()
    {
        // A portal address on a host other than the expected site is refused, and no URL is
        // returned.
        var r = Servicio(OAuth(), 7).Conectar("teams", "https://api.empresa.com.ar", "https://otro-sitio.com/agenda");
        Assert.False(r.Success);
        Assert.Null(r.Url);
    }

    [Fact]
    public async Task La_vuelta_de_un_pedido_de_otro_servidor_se_le_reenvia()
    {
        var oauth = OAuth();
        // The o field names an origin other than this server, and the expiry is one request
        // lifetime from now.
        string state = oauth.Firmar(new System.Text.Json.Nodes.JsonObject
        {
            ["m"] = "video", ["p"] = "teams", ["a"] = "demo", ["u"] = 7, ["o"] = "https://otra.empresa.net",
            ["e"] = (DateTime.UtcNow + AgendaOAuth.VidaDelPedido).Ticks
        });

        // The expected result is a forwarding address built from the origin in the state, carrying
        // the same state and code on the same return path.
        var vuelta = await Servicio(oauth, 7).VolverAsync("teams", "codigo-1", state, null!, "https://api.empresa.com.ar");

        Assert.StartsWith("https://otra.empresa.net/agenda/videollamadas/teams/volver?state=", vuelta.Reenviar);
        Assert.Contains("code=codigo-1", vuelta.Reenviar);
    }

    [Fact]
    public async Task Una_conexion_pedida_por_otro_usuario_no_se_confirma()
    {
        // The stored pending connection belongs to user 8, while the service below runs as user 7.
        string codigo = AgendaOAuth.GuardarConexionPendiente(new AgendaConexionPendiente("demo", 8, "teams",
            new AgendaVideollamadasService.ConexionVideo("ana@empresa.com", new AgendaOAuthTokens { Acceso = "a" })));

        var r = await Servicio(OAuth(), 7).ConfirmarConexionAsync(codigo);

        Assert.False(r.Success);
        // After the refused confirmation the pending entry is gone, so the same code cannot be
        // used again.
        Assert.Null(AgendaOAuth.TomarConexionPendiente(codigo));
    }
}
