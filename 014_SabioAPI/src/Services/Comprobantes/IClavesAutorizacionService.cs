/*
 * Authorization keys by parameter: a fixed collection of parameters, a mapping to a property name
 * that may be null, and per-alias checks and validation.
 */
namespace SabioAPI.Services.Comprobantes;

public interface IClavesAutorizacionService
{
    IReadOnlyCollection<string> ParametrosConClave { get; }

    string? PropiedadDeClave(string parametro);
    Task<bool> TieneClaveAsync(string alias, string parametro);
    Task<ResultadoClave> ValidarAsync(string alias, string parametro, string clave);
}
