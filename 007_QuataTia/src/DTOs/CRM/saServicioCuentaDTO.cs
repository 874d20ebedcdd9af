/*
 * Describes a service licensed to an account and branch, and the request that creates one.
 * ServicioCuentaDTO is the read shape, adding the names of the service, account, branch and
 * version to the stored fields; the create request inherits the editable fields and adds the keys
 * and a required name.
 */
using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.CRM
{
    public class ServicioCuentaDTO
    {
        // IDs
        public int Cuenta { get; set; }
        public int Nroser { get; set; }
        public int Sucursal { get; set; }
        
        // Datos básicos
        public string Nombre { get; set; } = string.Empty;
        public int? Cantid { get; set; }
        public string? Urlapi { get; set; }
        public string? Urlweb { get; set; }
        public short? Parado { get; set; }
        public short? Estest { get; set; }
        public int Version { get; set; }
        
        // Configuración avanzada
        public string? Config { get; set; }
        public string? Svg_Logo_Horizontal { get; set; }
        public string? Svg_Logo_Vertical { get; set; }
        public string? Svg_Icon { get; set; }
        public string? Licence_Key { get; set; }
        
        // Información de CRM
        public string? NombreServicio { get; set; }
        public string? NombreCuenta { get; set; }
        public string? NombreSucursal { get; set; }
        public string? NombreVersion { get; set; }
    }

    /// <summary>
    /// Request de alta de una licencia servida en Servicios_Cuenta.
    /// </summary>
    public class CrearServicioCuentaRequestDTO : ServicioCuentaEditableDTO
    {
        /// <summary>
        /// Cuenta, Nroser and Sucursal are non-nullable ints, so Required accepts them at 0 when
        /// omitted.
        /// </summary>
        [Required]
        public int Cuenta { get; set; }

        [Required]
        public int Nroser { get; set; }

        [Required]
        public int Sucursal { get; set; }

        /// <summary>
        /// Nombre is required and limited to 40 characters.
        /// </summary>
        [Required]
        [StringLength(40)]
        public string Nombre { get; set; } = string.Empty;
    }
}
