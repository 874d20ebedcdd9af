using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Original uploaded files of a version, one row per file. The key is NUMVER plus ORDEN; ORDEN
    /// starts at 1 per version, so the third file of version 50 is (50, 3). ORDEN is a short, so a
    /// version holds at most 32767 files. DATA is raw binary, not text, and is required, so an
    /// empty upload must still store a byte array. NOMBRE keeps the uploaded name up to 250
    /// characters. These rows are purged before the detail; VERSIONES.DEPURA then records the date.
    /// </summary>
    [Table("VERSIONES_ARC")]
    [Descripcion("Archivo original subido con la version, con el nombre con el que entro. Una fila por archivo. Se depura antes que el detalle.")]
    [ClavePrimaria("PK_VERSIONES_ARC")]
    [ClaveForanea("FK_VERSIONES_ARC_NUMVER", "NUMVER", "VERSIONES", "NUMERO")]
    public class Versiones_ArcModel
    {
        /// <summary>
        /// DES: Version a la que pertenece el archivo, VERSIONES.NUMERO.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Numver")]
        [Column("NUMVER")]
        [Descripcion("DES: Version a la que pertenece el archivo, VERSIONES.NUMERO.")]
        [IsForeignKey(Tabla = "VERSIONES", Campo = "NUMERO")]
        public int Numver { get; set; }

        /// <summary>
        /// DES: Orden del archivo dentro de la version. Empieza en 1.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Orden")]
        [Column("ORDEN")]
        [Descripcion("DES: Orden del archivo dentro de la version. Empieza en 1.")]
        public short Orden { get; set; }

        /// <summary>
        /// DES: Nombre original del archivo, tal como lo subio el usuario.
        /// </summary>
        [Required]
        [MaxLength(250)]
        [Display(Name = "Nombre")]
        [Column("NOMBRE")]
        [Descripcion("DES: Nombre original del archivo, tal como lo subio el usuario.")]
        public string Nombre { get; set; }

        /// <summary>
        /// DES: Tipo de archivo. EXCEL, CSV, en el mismo criterio que ARCHIVOSIMP.TIPO.
        /// </summary>
        [Required]
        [MaxLength(20)]
        [Display(Name = "Tipo")]
        [Column("TIPO")]
        [Descripcion("DES: Tipo de archivo. EXCEL, CSV, en el mismo criterio que ARCHIVOSIMP.TIPO.")]
        public string Tipo { get; set; }

        /// <summary>
        /// DES: Bytes del archivo original. BLOB binario, no texto.
        /// LBL: Contenido
        /// </summary>
        [Required]
        [Display(Name = "Contenido")]
        [Column("DATA")]
        [Descripcion("DES: Bytes del archivo original. BLOB binario, no texto.\nLBL: Contenido")]
        public byte[] Data { get; set; }

    }
}
