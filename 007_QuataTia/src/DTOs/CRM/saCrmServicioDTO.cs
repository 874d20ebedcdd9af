/*
 * Defines the service catalog item and the requests to create and modify it; both require a name
 * of at most 100 characters.
 */
using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.CRM
{
    public class CrmServicioDTO
    {
        public int Numero { get; set; }
        public string? Nombre { get; set; }
        /// <summary>
        /// Parado is nullable in the item and in both requests, so it may be left out.
        /// </summary>
        public short? Parado { get; set; }
    }

    /// <summary>
    /// Request para crear un servicio del catálogo
    /// </summary>
    public class CrearCrmServicioRequestDTO
    {
        public short? Parado { get; set; }

        [Required(ErrorMessage = "El nombre es requerido")]
        [StringLength(100, ErrorMessage = "El nombre no puede exceder los 100 caracteres")]
        public string Nombre { get; set; } = string.Empty;
    }

    /// <summary>
    /// Request para modificar un servicio del catálogo
    /// </summary>
    public class ModificarCrmServicioRequestDTO
    {
        /// <summary>
        /// Numero is a non-nullable int, so Required lets an omitted value through as 0.
        /// </summary>
        [Required(ErrorMessage = "El número es requerido")]
        public int Numero { get; set; }
        public short? Parado { get; set; }

        [Required(ErrorMessage = "El nombre es requerido")]
        [StringLength(100, ErrorMessage = "El nombre no puede exceder los 100 caracteres")]
        public string Nombre { get; set; } = string.Empty;
    }
}
