/*
 * Contract for storing webhook event bodies by alias and event id, marking them processed or
 * failed, listing pending ones by a TimeSpan, counting per alias, and purging.
 */
#nullable enable
using System;
using System.Collections.Generic;

namespace SabioAPI.Services.WhatsApp
{
    public interface IZernioEventosStore
    {
        bool Guardar(string alias, string eventoId, byte[] cuerpo);
        void MarcarProcesado(string alias, string eventoId);
        void MarcarFallido(string alias, string eventoId);

        IReadOnlyList<EventoZernioPendiente> Pendientes(TimeSpan antiguedad);
        int CantidadPendientes(string alias);
        void Purgar();
    }
}
