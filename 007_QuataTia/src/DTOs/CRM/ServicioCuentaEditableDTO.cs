/*
 * Holds the editable fields of an account service; length limits are checked by DataAnnotations
 * validation, and Version is the only field marked required.
 */
using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs.CRM
{
    /// <summary>
    /// Campos editables de Servicios_Cuenta (sin nombres JOIN ni claves).
    /// </summary>
    public class ServicioCuentaEditableDTO
    {
        public int? Cantid { get; set; }

        [StringLength(250)]
        public string? Urlapi { get; set; }

        [StringLength(250)]
        public string? Urlweb { get; set; }

        public short? Parado { get; set; }
        public short? Estest { get; set; }

        [Required]
        public int Version { get; set; }

        /// <summary>
        /// Config and the three SVG fields carry no length limit, unlike the URL and licence
        /// fields.
        /// </summary>
        public string? Config { get; set; }
        public string? Svg_Logo_Horizontal { get; set; }
        public string? Svg_Logo_Vertical { get; set; }
        public string? Svg_Icon { get; set; }

        [StringLength(40)]
        public string? Licence_Key { get; set; }
    }
}
