using System.Globalization;
using Comunes;
using Comunes.Models.Menu;
using Microsoft.AspNetCore.Http;
using SabioAPI.SabioIA.Services;

namespace SabioAPI.Services;

/// <summary>Resuelve y calcula la visibilidad de stock del sitio.</summary>
public class VisibilidadStockService : ServiceErrorBase, IVisibilidadStockService
{
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly ISistemaConfigService _sistemaConfig;

    private bool? _oculto;

    public VisibilidadStockService(
        IHttpContextAccessor httpContextAccessor,
        ISistemaConfigService sistemaConfig)
    {
        _httpContextAccessor = httpContextAccessor;
        _sistemaConfig = sistemaConfig;
    }

    /// <summary>True si el visitante actual no puede ver stock. Se calcula una sola vez por instancia.</summary>
    public async Task<bool> OcultoAsync()
    {
        // Caches the first result in the instance, including false. Later calls reuse it even if
        // the request user or the settings change.
        return _oculto ??= await CalcularAsync();
    }

    /// <summary>True si algún nodo del catálogo o de los paneles de pedido tiene activo el parámetro
    /// correspondiente al tipo de usuario autenticado.</summary>
    private async Task<bool> CalcularAsync()
    {
        var parametro = ParametroDelUsuario();
        // An unknown or missing user type never hides stock.
        if (parametro == null)
        {
            return false;
        }

        var nodos = await _sistemaConfig.LoadNodosAsync(false);

        // One matching node is enough; other Formul values are ignored. A missing parameter is
        // passed to EsVerdadero as null.
        return nodos.Any(n =>
            n.EsNodo &&
            (string.Equals(n.Formul, "Catalogo", StringComparison.OrdinalIgnoreCase) ||
             string.Equals(n.Formul, "PedidoFarmaPanel", StringComparison.OrdinalIgnoreCase)) &&
            ParameParser.EsVerdadero(ParameParser.Parse(n.Parame).UseCaseParams.GetValueOrDefault(parametro)));
    }

    /// <summary>Nombre del parámetro que corresponde al tipo de usuario autenticado en el request actual.</summary>
    private string? ParametroDelUsuario()
    {
        var valor = _httpContextAccessor.HttpContext?.User?.FindFirst("TipoUsuario")?.Value;

        // Parsed with the invariant culture, so a non-numeric or absent claim yields null instead
        // of throwing.
        if (!int.TryParse(valor, NumberStyles.Integer, CultureInfo.InvariantCulture, out var tipo))
        {
            return null;
        }

        return (TipoUsuario)tipo switch
        {
            TipoUsuario.Cliente => "ClienteOcultaStock",
            TipoUsuario.Vendedor => "VendedorOcultaStock",
            _ => null
        };
    }
}
