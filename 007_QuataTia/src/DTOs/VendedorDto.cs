/*
 * Three shapes of one vendor record: one to read, one to create and one to update. Their limits
 * are data-annotation attributes, so they only take effect where the framework validates the
 * model. The create shape carries no Numero, while the read and update shapes do.
 */
using System.ComponentModel.DataAnnotations;

namespace QuataTia.DTOs;

public class VendedorDto
    {
        public short Numero { get; set; }
        /// <summary>
        /// Nombre starts as an empty string, and Required rejects empty strings by default, so an
        /// omitted name fails validation instead of passing as blank.
        /// </summary>
        [Required(ErrorMessage = "El nombre es requerido")]
        [StringLength(100, ErrorMessage = "El nombre no puede exceder 100 caracteres")]
        public string Nombre { get; set; } = string.Empty;
        /// <summary>
        /// Nullable flags and numbers let a caller leave them out, keeping null apart from false or
        /// zero.
        /// </summary>
        public bool? Deshab { get; set; }
        /// <summary>
        /// With no ErrorMessage, these length limits report the framework's default message.
        /// </summary>
        [StringLength(255)]
        public string? Formu1 { get; set; }
        [StringLength(255)]
        public string? Formu2 { get; set; }
        public decimal? Factor { get; set; }
        public short? Usuari { get; set; }
        [StringLength(50)]
        public string? Catego { get; set; }
        public DateTime? Fecing { get; set; }
        [StringLength(100)]
        public string? Tarea { get; set; }
    }

    public class CrearVendedorDto
    {
        [Required(ErrorMessage = "El nombre es requerido")]
        [StringLength(100, ErrorMessage = "El nombre no puede exceder 100 caracteres")]
        public string Nombre { get; set; } = string.Empty;
        public bool? Deshab { get; set; }
        [StringLength(255)]
        public string? Formu1 { get; set; }
        [StringLength(255)]
        public string? Formu2 { get; set; }
        public decimal? Factor { get; set; }
        public short? Usuari { get; set; }
        [StringLength(50)]
        public string? Catego { get; set; }
        public DateTime? Fecing { get; set; }
        [StringLength(100)]
        public string? Tarea { get; set; }
    }

    public class ActualizarVendedorDto
    {
        [Required(ErrorMessage = "El número es requerido")]
        public short Numero { get; set; }

        [Required(ErrorMessage = "El nombre es requerido")]
        [StringLength(100, ErrorMessage = "El nombre no puede exceder 100 caracteres")]
        public string Nombre { get; set; } = string.Empty;
        public bool? Deshab { get; set; }
        [StringLength(255)]
        public string? Formu1 { get; set; }
        [StringLength(255)]
        public string? Formu2 { get; set; }
        public decimal? Factor { get; set; }
        public short? Usuari { get; set; }
        [StringLength(50)]
        public string? Catego { get; set; }
        public DateTime? Fecing { get; set; }
        [StringLength(100)]
        public string? Tarea { get; set; }
    }
