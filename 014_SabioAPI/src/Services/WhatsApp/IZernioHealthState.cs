/*
 * Contract for per-alias health data, where three Registrar methods record events and the queries
 * return nullable UTC times or a waiting-message count.
 */
#nullable enable
using System;

namespace SabioAPI.Services.WhatsApp
{
    public interface IZernioHealthState
    {
        DateTime? UltimoEventoWebhookUtc(string alias);

        DateTime? UltimoMensajeUtc(string alias);

        int MensajesEnEspera(string alias);

        DateTime? DesconectadaDesdeUtc(string alias);

        void RegistrarEventoWebhook(string alias);
        void RegistrarMensajeProcesado(string alias);
        void RegistrarDesconexion(string alias);
    }
}
