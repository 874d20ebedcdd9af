/*
 * Builds the AutomatizacionArmado for one recipient from a config, a DateTime turno and a prueba
 * flag. EnviarADestinatarioAsync takes the same type.
 */
using QuataTia.DTOs.Agenda;

namespace SabioAPI.Services.Agenda.Automatizaciones
{
    public interface IAutomatizacionPorDestinatario
    {
        Task<AutomatizacionArmado> ArmarParaAsync(string alias, AutomatizacionConfigDTO config, AutomatizacionDestinatario destinatario,
            DateTime turno, bool prueba, CancellationToken ct);
    }
}
