/*
 * Maps USUARIOS rows keyed by a short Numero. Beside Login, Nombre and Clave, a row holds short
 * settings such as Area, Unineg, Deposi, Ptovta and Codsuc, flags such as Habili, Esroot,
 * Inactivo, Edadi and Sesionmul, and five Mfa_ columns. Only Numero and Deposi are non-nullable,
 * so both read as 0 when unset, and every other column may be null.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>
    /// Usuarios del sistema.
    /// </summary>
    [Table("USUARIOS")]
    [ClavePrimaria("PK_USUARIOS")]
    public class UsuariosModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        public short Numero { get; set; }

        /// <summary>
        /// Login is capped at 10 characters but is neither Required nor marked as a key, so nothing
        /// in this class keeps it unique or non-empty.
        /// </summary>
        [MaxLength(10)]
        [Display(Name = "Login")]
        [Column("LOGIN")]
        public string Login { get; set; }

        [MaxLength(40)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        public string Nombre { get; set; }

        [MaxLength(40)]
        [Display(Name = "Clave")]
        [Column("CLAVE")]
        public string Clave { get; set; }

        [Display(Name = "Area")]
        [Column("AREA")]
        public short? Area { get; set; }

        /// <summary>
        /// Habili and Inactivo are separate bool? columns, and the class does not keep them
        /// consistent, so a row may set both or neither.
        /// </summary>
        [Display(Name = "Habilitado")]
        [Column("HABILI")]
        public bool? Habili { get; set; }

        [Display(Name = "Unineg")]
        [Column("UNINEG")]
        public short? Unineg { get; set; }

        [Display(Name = "Esroot")]
        [Column("ESROOT")]
        public bool? Esroot { get; set; }

        [MaxLength(200)]
        [Display(Name = "Path")]
        [Column("PATH")]
        public string Path { get; set; }

        [MaxLength(200)]
        [Display(Name = "Url")]
        [Column("URL")]
        public string Url { get; set; }

        /// <summary>
        /// Deposi is Required but is a non-nullable short, so validation cannot fail and an unset
        /// value is 0.
        /// </summary>
        [Required]
        [Display(Name = "Depósito")]
        [Column("DEPOSI")]
        public short Deposi { get; set; }

        [MaxLength(250)]
        [Display(Name = "Email")]
        [Column("EMAIL")]
        public string Email { get; set; }

        [Display(Name = "Ptovta")]
        [Column("PTOVTA")]
        public short? Ptovta { get; set; }

        /// <summary>
        /// Activo is a DateTime?, not a flag, unlike Inactivo further down.
        /// </summary>
        [Display(Name = "Activo")]
        [Column("ACTIVO")]
        public DateTime? Activo { get; set; }

        [MaxLength(512)]
        [Display(Name = "Mfa_Secret")]
        [Column("MFA_SECRET")]
        public string Mfa_Secret { get; set; }

        [Display(Name = "Mfa_Habilitado")]
        [Column("MFA_HABILITADO")]
        public bool? Mfa_Habilitado { get; set; }

        [Display(Name = "Mfa_Fecha_Alta")]
        [Column("MFA_FECHA_ALTA")]
        public DateTime? Mfa_Fecha_Alta { get; set; }

        /// <summary>
        /// A long?, the only 64-bit column in this class.
        /// </summary>
        [Display(Name = "Mfa_Ultimo_Contador")]
        [Column("MFA_ULTIMO_CONTADOR")]
        public long? Mfa_Ultimo_Contador { get; set; }

        [Display(Name = "Mfa_Forzar_Reenrol")]
        [Column("MFA_FORZAR_REENROL")]
        public bool? Mfa_Forzar_Reenrol { get; set; }

        [Display(Name = "Codpai")]
        [Column("CODPAI")]
        public string Codpai { get; set; }

        [Display(Name = "Codsuc")]
        [Column("CODSUC")]
        public short? Codsuc { get; set; }

        [Display(Name = "Alias")]
        [Column("ALIAS")]
        public string Alias { get; set; }

        [Display(Name = "Editar datos personales")]
        [Column("EDADI")]
        public bool? Edadi { get; set; }

        [Display(Name = "Sesión múltiple")]
        [Column("SESIONMUL")]
        public bool? Sesionmul { get; set; }

        [Display(Name = "Alitici")]
        [Column("ALITICI")]
        public short? Alitici { get; set; }

        [Display(Name = "Inactivo")]
        [Column("INACTIVO")]
        public bool? Inactivo { get; set; }

        [Display(Name = "Empleado")]
        [Column("EMPLEADO")]
        public int? Empleado { get; set; }
    }
}
