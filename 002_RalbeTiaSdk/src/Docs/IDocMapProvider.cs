namespace RalbeTia.Sdk.Docs;

/// <summary>El mapa de nivel 1 de la documentación (qué hay y dónde); null si no hay.</summary>
public interface IDocMapProvider
{
    Task<string?> GetLevel1Async(CancellationToken cancellationToken);
}
