using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using SabioAPI.Extensions;

namespace SabioAPI.SabioIA.Services.Empresas;

/// <summary>La empresa en la que este proceso hace su trabajo.</summary>
public sealed class IaEmpresaActual
{
    private readonly IHttpContextAccessor _http;
    private string? _alias;

    public IaEmpresaActual(IHttpContextAccessor http)
    {
        _http = http;
    }

    /// <summary>El que se haya fijado antes; si no, el empresaalias del JWT de la petición en curso.</summary>
    public string? Alias
    {
        get
        {
            // An explicitly set alias takes precedence over the token, which lets work outside a
            // user request pick its company.
            if (_alias is not null)
                return _alias;
            return _http.HttpContext?.User.GetAlias();
        }
        // Blank or whitespace clears the override so the JWT alias applies again; other values are
        // stored trimmed.
        set => _alias = string.IsNullOrWhiteSpace(value) ? null : value.Trim();
    }
}

/// <summary>Fija la empresa antes de atender un pedido iniciado fuera de un usuario del Go: CLI, herramientas MCP y similares.</summary>
public static class IaEmpresaActualExtensions
{
    /// <summary>Fija la empresa de <see cref="IaEmpresaActual"/> en el proveedor de servicios indicado.</summary>
    public static IServiceProvider UsarEmpresaIA(this IServiceProvider servicios, string? alias)
    {
        // This only works when the provider resolves the same IaEmpresaActual instance later
        // consumers get, so it must run before those services read Alias.
        servicios.GetRequiredService<IaEmpresaActual>().Alias = alias;
        return servicios;
    }
}
