using QuataTia.DTOs.PlanFac;

namespace SabioAPI.Services.Domain
{
    /// <summary>
    /// Servicio de dominio del Plan de Facturación.
    /// Expone la API (PlanFacController) sobre el generador por rubros ya probado en paridad con VFP.
    /// </summary>
    public interface IPlanFacService
    {
        /// <summary>Devuelve los parámetros de la configuración del usuario (sin generar nada).</summary>
        Task<PlanFacConfigResponse> ObtenerConfigAsync(PlanFacParametrosDTO parametros);

        /// <summary>Lista clientes candidatos desde el TPBASE del decade/porción (paso previo a generar).</summary>
        Task<PlanFacConsultarResponse> ConsultarClientesAsync(PlanFacConsultarRequest request);

        /// <summary>Lee los articulos del cliente (primera consulta) desde la tabla temporal del generador.</summary>
        Task<PlanFacArticulosResponse> ConsultarArticulosAsync(int cuenta, PlanFacParametrosDTO parametros);

        /// <summary>
        /// Saves the client's edited articles and returns the updated article set, using the same
        /// response shape as the article query.
        /// </summary>
        Task<PlanFacArticulosResponse> GrabarArticulosAsync(PlanFacGrabarArticulosRequest request);

        /// <summary>Ejecuta la generación de datos del plan (semáforo, progreso, cursor, mails, liberar). No genera el PDF ni ejecuta OnPlanGeneradoLocal_Hook.</summary>
        Task<PlanFacGenerarResponse> GenerarAsync(PlanFacGenerarRequest request);

        /// <summary>Reenvía los mails automáticos de clientes ya generados. No toma semáforo global ni regenera facturas.</summary>
        Task<PlanFacReenviarMailResponse> ReenviarMailAsync(PlanFacReenviarMailRequest request);

        /// <summary>Consulta el progreso en memoria de una generación en curso (polling). No usa semáforo global.</summary>
        PlanFacProgresoResponse ObtenerProgreso(string compro, int ano, int mes);
    }
}
