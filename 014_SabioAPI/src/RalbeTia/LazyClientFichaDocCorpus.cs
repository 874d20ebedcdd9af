using System.Linq;
using System.Security.Claims;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Options;
using RalbeTia.Sdk.Configuration;
using RalbeTia.Sdk.Docs;
using SabioAPI.Services;

namespace SabioAPI.RalbeTia;

/// <summary>
/// Decorador que añade la ficha del cliente resuelta por alias al corpus compartido.
/// Resuelve en la primera llamada a un método (no en el constructor): así HttpContext
/// y AliasScope ya están poblados cuando se evalúa.
/// </summary>
public sealed class LazyClientFichaDocCorpus : IDocCorpus
{
    private readonly IDocCorpus _shared;
    private readonly AgentTurnAliasScope _scope;
    private readonly IHttpContextAccessor _httpContextAccessor;
    private readonly RalbeTiaOptions _options;
    private readonly IConfiguration _configuracion;
    // El servicio, no la ficha ya resuelta: la ficha se resuelve en cada petición.
    private readonly FichasDelServidor _fichas;
    private IDocCorpus? _effective;

    public LazyClientFichaDocCorpus(
        IDocCorpus shared,
        AgentTurnAliasScope scope,
        IHttpContextAccessor httpContextAccessor,
        IOptions<RalbeTiaOptions> options,
        IConfiguration configuracion,
        FichasDelServidor fichas)
    {
        _shared = shared;
        _scope = scope;
        _httpContextAccessor = httpContextAccessor;
        _options = options.Value;
        _configuracion = configuracion;
        _fichas = fichas;
    }

    public IReadOnlyCollection<string> RootNames => Effective().RootNames;

    public bool IsEmpty => Effective().IsEmpty;

    public IEnumerable<DocFile> EnumerateFiles() => Effective().EnumerateFiles();

    public bool TryResolve(string logicalPath, out string fullPath) =>
        Effective().TryResolve(logicalPath, out fullPath);

    private IDocCorpus Effective()
    {
        if (_effective is not null) return _effective;

        // Resolved once and cached in _effective: later changes to the alias scope in the same
        // instance are ignored.
        var aliasDelToken = ApiUseCaseAuthorization.GetAliasFromClaims(_httpContextAccessor.HttpContext);

        // Modo equipo: el analista interno ve las fichas de todas las franquicias
        // cuando la consulta cruzada lo permite para su alias.
        if (_options.ModoEquipoSabio && EsInterno()
            && EmpresasConsultaCruzada.Permite(_configuracion, aliasDelToken ?? string.Empty))
        {
            // Fichas are read from the application's base directory, not from the shared corpus.
            IReadOnlyList<DocFile> fichasTodas = ClientFichaResolver.ResolveAll(AppContext.BaseDirectory);
            // With no fichas found, the shared corpus is used unchanged rather than an empty
            // overlay.
            _effective = fichasTodas.Count > 0
                ? new OverlayDocCorpus(_shared, fichasTodas)
                : _shared;
            return _effective;
        }

        // An alias set for this turn takes precedence over the one in the token.
        var alias = !string.IsNullOrWhiteSpace(_scope.AliasConsulta) ? _scope.AliasConsulta : aliasDelToken;
        // La superposición manda: la ficha resuelta gana sobre la misma ruta lógica del corpus compartido.
        var ficha = _fichas.Resolver(alias);
        // If no ficha resolves for the alias, the caller sees only the shared corpus.
        _effective = ficha is not null
            ? new OverlayDocCorpus(_shared, [ficha])
            : _shared;
        return _effective;
    }

    /// <summary>
    /// Solo TIPO INTERNO (TipoUsuario=0) entra al modo equipo.
    /// </summary>
    private bool EsInterno()
    {
        // A missing context, user or claim gives null, which fails to parse and so counts as not
        // internal.
        var tipo = _httpContextAccessor.HttpContext?.User?
            .Claims.FirstOrDefault(c => c.Type == "TipoUsuario")?.Value;
        return int.TryParse(tipo, out var t) && t == 0;
    }
}
