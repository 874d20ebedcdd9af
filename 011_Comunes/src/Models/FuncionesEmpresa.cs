/*
 * One on/off flag per optional company function. Every flag defaults to false, so a function the
 * configuration does not mention stays off.
 */
namespace Comunes.Models
{
    /// <summary>
    /// Funciones que una empresa tiene prendidas (Settings:Empresas:{alias}:Funciones).
    /// </summary>
    public class FuncionesEmpresa
    {
        public bool Selrovik { get; set; }
        public bool Tableros { get; set; }
        public bool Agenda { get; set; }
        public bool AgendaMail { get; set; }
        public bool Planner { get; set; }
        public bool WhatsAppIA { get; set; }
        public bool ConsolaSql { get; set; }
        public bool Grabaciones { get; set; }
        public bool Transcribir { get; set; }
        public bool AnalizarReuniones { get; set; }
    }
}
