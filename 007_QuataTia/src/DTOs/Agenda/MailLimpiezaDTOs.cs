/*
 * Carries the data for cleaning a mailbox by sender: a summary lists each sender with message and
 * unread counts, latest date and unsubscribe options, a request names a mailbox and sender
 * address, and the replies report an unsubscribe outcome or a count of moved messages. The summary
 * and reply classes extend ResponseModelDTO.
 */
using System;
using System.Collections.Generic;
using QuataTia.DTOs.DTOModels;

namespace QuataTia.DTOs.Agenda
{
    public class MailLimpiezaRemitenteDTO
    {
        public string Nombre { get; set; }
        /// <summary>
        /// Starts empty rather than null.
        /// </summary>
        public string Direccion { get; set; } = string.Empty;
        public int Cantidad { get; set; }
        public int NoLeidos { get; set; }
        public string Asunto { get; set; }
        public DateTime Ultimo { get; set; }
        public bool PuedeBaja { get; set; }
        public bool BajaUnClic { get; set; }
        public string BajaUrl { get; set; }
    }

    public class MailLimpiezaDTO : ResponseModelDTO
    {
        public int Mensajes { get; set; }
        public List<MailLimpiezaRemitenteDTO> Remitentes { get; set; } = new();
    }

    public class MailBajaRequestDTO
    {
        public string Buzon { get; set; } = string.Empty;
        public string Direccion { get; set; } = string.Empty;
    }

    public class MailBajaDTO : ResponseModelDTO
    {
        public bool Hecho { get; set; }
        public string Url { get; set; }
        public MailBajaComo Como { get; set; }
    }

    public class MailArchivarRemitenteDTO : ResponseModelDTO
    {
        public int Movidos { get; set; }
    }
}
