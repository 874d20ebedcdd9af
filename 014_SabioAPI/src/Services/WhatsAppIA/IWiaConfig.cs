/*
 * Contract for per-alias configuration that reads a WiaConfigGuardada and saves it asynchronously,
 * reads and saves a WiaPoliticaDTO keyed by alias and line id, and looks up an account's config
 * and line, returning null when none applies.
 */
using QuataTia.DTOs.WhatsAppIA;
using System.Threading;
using System.Threading.Tasks;

namespace SabioAPI.Services.WhatsAppIA
{
    public interface IWiaConfig
    {
        WiaConfigGuardada Leer(string alias);
        Task GuardarAsync(string alias, WiaConfigGuardada config, CancellationToken ct = default);
        WiaPoliticaDTO Politica(string alias, string lineaId);
        Task GuardarPoliticaAsync(string alias, string lineaId, WiaPoliticaDTO politica, CancellationToken ct = default);

        (WiaConfigGuardada Config, WiaLineaGuardada Linea)? LineaDeCuenta(string alias, string cuenta);
    }
}
