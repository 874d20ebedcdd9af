using System;

namespace QuataTia.DTOs.Agenda
{
    // Una aparición de un ítem sobre el calendario: el ítem mismo y desde y
    // hasta cuándo cuenta.
    public sealed record AgendaOcurrencia(
        AgendaItemDTO Item,
        DateTime Desde,
        DateTime Hasta);
}
