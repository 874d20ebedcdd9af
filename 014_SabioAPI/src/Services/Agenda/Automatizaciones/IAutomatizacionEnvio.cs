/*
 * Declares how automations are sent and how people are told about them. Every call starts with an
 * alias string. The send calls combine an AutomatizacionConfigDTO with an AutomatizacionArmado.
 * The notice calls reach users by integer number.
 */
using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda.Automatizaciones
{
    public interface IAutomatizacionEnvio
    {
        Task<string> AvisoConfiguracionAsync(string alias);
        Task<AutomatizacionEnvioResultado> EnviarAsync(string alias, AutomatizacionConfigDTO config, AutomatizacionArmado armado, bool prueba, CancellationToken ct);
        /// <summary>
        /// Sends several parts in one call. Each tuple pairs a config and its armado with a string,
        /// and all parts share one alias and one combined result.
        /// </summary>
        Task<AutomatizacionEnvioResultado> EnviarJuntasAsync(string alias,
            IReadOnlyList<(AutomatizacionConfigDTO, AutomatizacionArmado, string)> partes, CancellationToken ct);
        Task AvisarProblemaAsync(string alias, string codigo, int creadoPor, string titulo, string texto, CancellationToken ct);
        Task AvisarParaConfirmarAsync(string alias, int usuario, string titulo, string resumen, string link, CancellationToken ct);
        Task AvisarTerminoAsync(string alias, string codigo, int usuario, string titulo, string texto, CancellationToken ct);
        /// <summary>
        /// Targets a single AutomatizacionDestinatario and returns a string. Here prueba is a
        /// string, not the bool that EnviarAsync takes.
        /// </summary>
        Task<string> EnviarADestinatarioAsync(string alias, AutomatizacionConfigDTO config, AutomatizacionArmado armado,
            AutomatizacionDestinatario destinatario, string prueba, CancellationToken ct);
        Task AvisarTandaAsync(string alias, AutomatizacionConfigDTO config, string titulo, AutomatizacionTandaDTO tanda,
            IReadOnlyList<AutomatizacionDestinatarioDTO> afuera, CancellationToken ct);
        /// <summary>
        /// Recipients come in two separate lists, user numbers and mail strings.
        /// </summary>
        Task<AutomatizacionAvisoEvento> AvisarEventoAsync(string alias, string codigo, AutomatizacionConfigDTO config, AutomatizacionArmado armado,
            IReadOnlyList<int> usuarios, IReadOnlyList<string> mails, CancellationToken ct);
    }
}
