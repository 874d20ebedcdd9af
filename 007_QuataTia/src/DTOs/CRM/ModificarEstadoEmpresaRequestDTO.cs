/*
 * Request to change a company's state; validation demands a CUIT and an observation of at most 500
 * characters.
 */
using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.CRM
{
    public class ModificarEstadoEmpresaRequestDTO
    {
        public int Cuenta { get; set; }
        
        /// <summary>
        /// Required cannot reject a non-nullable int; an omitted state binds as 0.
        /// </summary>
        [Required(ErrorMessage = "El nuevo estado es requerido")]
        public int NuevoEstado { get; set; }
        
        [Required(ErrorMessage = "El CUIT es requerido")]
        public string Cuit { get; set; } = string.Empty;
        
        [Required(ErrorMessage = "La observación es requerida")]
        [StringLength(500, ErrorMessage = "La observación no puede exceder los 500 caracteres")]
        public string Obsolmedorn { get; set; } = string.Empty;
    }
}
