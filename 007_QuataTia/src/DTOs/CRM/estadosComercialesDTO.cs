/*
 * Defines the commercial-state catalog item and the requests to create and rename one; creation
 * takes only a name, while modification also needs the number of the state to change.
 */
using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.CRM
{
    public class EstadoComercialDTO
    {
        public int Numero { get; set; }
        public string Nombre { get; set; } = string.Empty;
    }
    
    public class CrearEstadoComercialRequestDTO
    {
        /// <summary>
        /// Both requests cap the name at 50 characters.
        /// </summary>
        [Required(ErrorMessage = "El nombre es requerido")]
        [StringLength(50, ErrorMessage = "El nombre no puede exceder los 50 caracteres")]
        public string Nombre { get; set; } = string.Empty;
    }
    
    public class ModificarEstadoComercialRequestDTO
    {
        [Required(ErrorMessage = "El número es requerido")]
        public int Numero { get; set; }
        
        [Required(ErrorMessage = "El nombre es requerido")]
        [StringLength(50, ErrorMessage = "El nombre no puede exceder los 50 caracteres")]
        public string Nombre { get; set; } = string.Empty;
    }
}
