/*
 * Contract that looks up a CUIT and returns a RegistroMineroResultado or null.
 */
namespace SabioAPI.Services.Afip;

public interface IRegistroMineroService
{
    Task<RegistroMineroResultado?> ConsultarAsync(long cuit, CancellationToken ct = default);
}
