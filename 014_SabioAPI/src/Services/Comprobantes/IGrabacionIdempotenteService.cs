/*
 * Runs grabar under a string key, with esExito judging the result and enCurso supplying a result.
 * Consultar returns the state and an untyped result for a key.
 */
namespace SabioAPI.Services.Comprobantes;

public enum EstadoGrabacionIdempotente
{
    Desconocida,
    EnCurso,
    Grabada
}

public interface IGrabacionIdempotenteService
{
    Task<T> EjecutarAsync<T>(string clave, Func<Task<T>> grabar, Func<T, bool> esExito, Func<T> enCurso) where T : class;

    (EstadoGrabacionIdempotente Estado, object? Resultado) Consultar(string clave);
}
