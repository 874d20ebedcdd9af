using System.Collections.Concurrent;
using QuataTia.DTOs.CRM;

namespace SabioAPI.RalbeTia.CrmAgentesIA
{
    /// <summary>Dentro de qué página, chat y charla corre el agente, para que las herramientas busquen en la empresa de ese
    /// chat y registren contra su charla. <see cref="Trazas"/> junta las decisiones de las herramientas para el panel de la
    /// charla; <see cref="Escritura"/> serializa escribir y leer el historial.</summary>
    public sealed class CrmAgenteIATurno
    {
        public string Alias { get; set; } = string.Empty;
        public CrmAgenteIADTO Agente { get; set; } = new();
        public int Ticket { get; set; }

        /// <summary>Cuenta (empresa) del ticket.</summary>
        public int Cuenta { get; set; }
        /// <summary>
        /// Checked first by the collection tools: when false they return an error without querying
        /// accounts.
        /// </summary>
        public bool Agendado { get; set; }

        /// <summary>Cuántos presupuestos le mandó por la charla en el día de hoy.</summary>
        public int PresupuestosDia { get; set; }

        /// <summary>Cuántos links de pago le mandó por la charla en el día de hoy.</summary>
        public int LinksDia { get; set; }

        /// <summary>Se pasó la charla a una persona.</summary>
        public bool PasoAPersona { get; set; }

        /// <summary>Se cotizó en esta corrida.</summary>
        public bool Cotizo { get; set; }

        /// <summary>Las decisiones de las herramientas, para el panel de la charla.</summary>
        public ConcurrentQueue<string> Trazas { get; } = new();

        /// <summary>Lo que salió mal en el turno.</summary>
        public ConcurrentQueue<string> Fallas { get; } = new();

        /// <summary>Serializa escribir o leer el historial de esta charla.</summary>
        public SemaphoreSlim Escritura { get; } = new(1, 1);
    }
}
