namespace SabioAPI.Services.Agenda.Automatizaciones
{
    /// <summary>
    /// Quien atiende los encargos de una automatización (una corrida de Selrovik): el orquestador
    /// no conoce al agente, conoce este contrato.
    /// </summary>
    public interface IAutomatizacionEncargos
    {
        /// <summary>Empieza la corrida y devuelve el chat donde quedó.</summary>
        Task<AutomatizacionCorridaInicio> IniciarAsync(string alias, AutomatizacionCorrida corrida, CancellationToken ct);
    }
}
