/*
 * Describes machines as listed and a batch request to modify them. VEquipoDTO is the read shape;
 * EquipoUpdateDTO names one machine by Id and carries optional fields, and
 * ModificarEquiposRequestDTO wraps a list that validation requires to hold at least one entry.
 */
using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.CRM
{
    public class VEquipoDTO
    {
        public string Id { get; set; } = string.Empty;
        public string Descri { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Cuit { get; set; } = string.Empty;
        public bool Estado { get; set; }
        public bool Interno { get; set; }
        public int Sucurs { get; set; }
        public string? UltVer { get; set; }
        public DateTime? UltFec { get; set; }
        public string? AnyDes { get; set; }
        public int AccSem { get; set; }
        public int AccMes { get; set; }
    }
    
    public class EquipoUpdateDTO
    {
        [Required(ErrorMessage = "El ID del equipo es requerido")]
        public string Id { get; set; } = string.Empty;
        
        /// <summary>
        /// Each editable field is nullable, so an update can omit it; only Id is required.
        /// </summary>
        public bool? Estado { get; set; }
        
        /// <summary>
        /// Nombre is capped at 100 characters and AnyDes at 50.
        /// </summary>
        [StringLength(100, ErrorMessage = "El nombre no puede exceder los 100 caracteres")]
        public string? Nombre { get; set; }
        
        [StringLength(50, ErrorMessage = "El AnyDesk ID no puede exceder los 50 caracteres")]
        public string? AnyDes { get; set; }
        
        public bool? Interno { get; set; }
    }
    
    public class ModificarEquiposRequestDTO
    {
        [Required(ErrorMessage = "La lista de equipos es requerida")]
        [MinLength(1, ErrorMessage = "Debe haber al menos un equipo para modificar")]
        public List<EquipoUpdateDTO> Equipos { get; set; } = new();
    }
}
