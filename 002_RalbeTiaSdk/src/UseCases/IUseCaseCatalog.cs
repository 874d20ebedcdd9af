using RalbeTia.Sdk.Permissions;

namespace RalbeTia.Sdk.UseCases;

/// <summary>
/// Catálogo de casos de uso del producto que el usuario tiene concedidos; <paramref name="filtro"/>
/// acota por texto.
/// </summary>
public interface IUseCaseCatalog
{
    Task<IReadOnlyList<UseCaseEntry>> ListGrantedAsync(
        AgentPrincipal principal, string? filtro = null, CancellationToken cancellationToken = default);
}
