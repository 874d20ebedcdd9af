/*
 * Describes one change to a playground copy as a flat set of mostly optional fields. Nothing in
 * the type ties a group of fields to Tipo, so the code reading Tipo decides which fields matter.
 */
namespace QuataTia.DTOs.Playground
{
    /// <summary>
    /// El contrato de un cambio hecho en una copia del playground.
    /// </summary>
    public class PlaygroundAjusteDTO
    {
        public bool Exclusivo { get; set; }

        public string? De { get; set; }
        public string? A { get; set; }

        public bool Quitar { get; set; }

        public string? Codigo { get; set; }
        public string? Nuevo { get; set; }

        /// <summary>
        /// Mueve and NoMueve start as empty lists, so callers can add to them without a null check.
        /// </summary>
        public System.Collections.Generic.List<string> Mueve { get; set; } = new();
        public System.Collections.Generic.List<string> NoMueve { get; set; } = new();

        public string? Clave { get; set; }
        public string? Valor { get; set; }
        /// <summary>
        /// Activa is nullable, so null stays distinct from true and false.
        /// </summary>
        public bool? Activa { get; set; }

        public string Tipo { get; set; } = string.Empty;
        public string? Descripcion { get; set; }
        public System.Collections.Generic.List<string> Pasos { get; set; } = new();
    }
}
