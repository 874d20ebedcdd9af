/*
 * Maps VERSIONES_DET, the detail rows of a version: NUMVER links each row to a VERSIONES row, and
 * ORDEN places it within that version. Together the two columns make the composite primary key. A
 * row describes either one changed column, with its old and new values in the numeric or the text
 * pair, or a whole record in FOTO. The attributes also declare a check on OPERAC and an index over
 * TABLA and CLAVE together.
 */
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Microsoft.EntityFrameworkCore;
using System.Runtime.CompilerServices;
using Comunes.Models;

namespace SabioDbContext
{
    [Table("VERSIONES_DET")]
    [Descripcion("Renglon de una version: un registro y un campo, con el valor que habia y el que quedo. En las " +
        "altas y las bajas, un solo renglon con la foto del registro entero.")]
    [ClavePrimaria("PK_VERSIONES_DET")]
    [ClaveForanea("FK_VERSIONES_DET_NUMVER", "NUMVER", "VERSIONES", "NUMERO")]
    [Indice("IDX_VERSIONES_DET_CLAVE", "TABLA,CLAVE")]
    [Chequeo("CK_VERSIONES_DET_OPERAC", "CHECK (OPERAC IN ('ALTA', 'MODI', 'BAJA'))")]
    public class Versiones_DetModel 
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Numver")]
        [Column("NUMVER")]
        [Descripcion("DES: Version a la que pertenece el renglon, VERSIONES.NUMERO.")]
        [IsForeignKey(Tabla = "VERSIONES", Campo = "NUMERO")]
        public Int32 Numver { get; set; }

        /// <summary>
        /// Orden restarts in each version, so only the pair (Numver, Orden) is unique. For example,
        /// versions 5 and 6 can each have a row with Orden 1.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Orden")]
        [Column("ORDEN")]
        [Descripcion("DES: Orden del renglon dentro de la version. Empieza en 1.")]
        public Int32 Orden { get; set; }

        /// <summary>
        /// The 31-character width matches that of Campo, so table and column names share one size
        /// limit.
        /// </summary>
        [Required]
        [MaxLength(31)]
        [Display(Name = "Tabla")]
        [Column("TABLA")]
        [Descripcion("DES: Tabla del registro: ARTICULOS, CUENTAS, PRECIOS_X_LISTAPRE y las demas que toque la accion.\nLBL: Tabla")]
        public String Tabla { get; set; }

        /// <summary>
        /// The whole key must fit in 40 characters, separators included. For example, a composite
        /// key of 7 and "A10" is stored as "7|A10", which is 5 characters.
        /// </summary>
        [Required]
        [MaxLength(40)]
        [Display(Name = "Clave")]
        [Column("CLAVE")]
        [Descripcion("DES: Clave del registro en texto. Si la PK es compuesta, sus campos unidos con | en el orden de la PK.\nLBL: Clave")]
        public String Clave { get; set; }

        /// <summary>
        /// The four-character width fits ALTA, MODI and BAJA exactly, and those are the only values
        /// the declared check accepts.
        /// </summary>
        [Required]
        [MaxLength(4)]
        [Display(Name = "Operac")]
        [Column("OPERAC")]
        [Descripcion("DES: ALTA, MODI o BAJA.")]
        public String Operac { get; set; }

        [MaxLength(31)]
        [Display(Name = "Campo")]
        [Column("CAMPO")]
        [Descripcion("DES: Columna que cambio. Vacio en ALTA y BAJA, que llevan la foto.")]
        public String Campo { get; set; }

        /// <summary>
        /// NUMERIC(18,4) keeps four decimal places and up to fourteen integer digits. When the
        /// field is text, Antnum and Desnum stay null and the values go to Anttex and Destex
        /// instead.
        /// </summary>
        [Display(Name = "Antes")]
        [Column("ANTNUM")]
        [Firebird("NUMERIC(18,4)")]
        [Descripcion("DES: Valor anterior si el campo es numerico. NUMERIC(18,4) para que entren precios, costos e importes.\nLBL: Antes")]
        public Decimal? Antnum { get; set; }

        [Display(Name = "Despues")]
        [Column("DESNUM")]
        [Firebird("NUMERIC(18,4)")]
        [Descripcion("DES: Valor que quedo si el campo es numerico.\nLBL: Despues")]
        public Decimal? Desnum { get; set; }

        [MaxLength(1000)]
        [Display(Name = "Texto anterior")]
        [Column("ANTTEX")]
        [Descripcion("DES: Valor anterior si el campo es texto, fecha (aaaa-mm-dd) o marca.\nLBL: Texto anterior")]
        public String Anttex { get; set; }

        [MaxLength(1000)]
        [Display(Name = "Texto nuevo")]
        [Column("DESTEX")]
        [Descripcion("DES: Valor que quedo si el campo es texto, fecha o marca.\nLBL: Texto nuevo")]
        public String Destex { get; set; }

        /// <summary>
        /// 2147483647 is Int32.MaxValue, so the length puts no practical limit on the whole-record
        /// JSON.
        /// </summary>
        [MaxLength(2147483647)]
        [Display(Name = "Foto")]
        [Column("FOTO")]
        [Descripcion("DES: Solo en ALTA y BAJA: el registro entero en JSON, con los hijos que borra la cascada. Las imagenes y las claves de acceso no se guardan.\nLBL: Foto")]
        public String Foto { get; set; }
    }
}
