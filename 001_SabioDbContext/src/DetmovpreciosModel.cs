using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Renglon del movimiento de precios: el articulo, el campo y el valor que habia y el que quedo. No guarda el articulo entero.
    /// GEN: GEN_DETMOVPRECIOS
    /// </summary>
    [Table("DETMOVPRECIOS")]
    [Descripcion("Renglon del movimiento de precios: el articulo, el campo y el valor que habia y el que quedo. No guarda el articulo entero.\nGEN: GEN_DETMOVPRECIOS")]
    [ClavePrimaria("PK_DETMOVPRECIOS")]
    [ClaveForanea("FK_DETMOVPRECIOS_ARTICU", "ARTICU", "ARTICULOS", "CODIGO")]
    [ClaveForanea("FK_DETMOVPRECIOS_NUMMOV", "NUMMOV", "MOVPRECIOS", "NUMERO")]
    [Indice("IDX_DETMOVPRECIOS_ARTICU", "ARTICU")]
    [Indice("IDX_DETMOVPRECIOS_NUMMOV", "NUMMOV")]
    [Chequeo("CK_DETMOVPRECIOS_CAMPO", "CHECK (CAMPO IN ('COSREP', 'PRELIS', 'BONIFI', 'PORUTI'))")]
    [SabioPkGenerator("GEN_DETMOVPRECIOS")]
    public class DetmovpreciosModel
    {

        #region Propiedades

        /// <summary>
        /// DES: Identificador del renglon. Lo asigna GEN_DETMOVPRECIOS.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        [Descripcion("DES: Identificador del renglon. Lo asigna GEN_DETMOVPRECIOS.")]
        public int Numero { get; set; } // NUMERO (Primary key)

        /// <summary>
        /// DES: Movimiento de precios al que pertenece el renglon.
        /// LBL: Movimiento
        /// </summary>
        [Required]
        [Display(Name = "Movimiento")]
        [Column("NUMMOV")]
        [Descripcion("DES: Movimiento de precios al que pertenece el renglon.\nLBL: Movimiento")]
        [IsForeignKey(Tabla = "MOVPRECIOS", Campo = "NUMERO")]
        public int Nummov { get; set; } // NUMMOV - Movimiento

        /// <summary>
        /// DES: Codigo interno del articulo, ARTICULOS.CODIGO.
        /// </summary>
        [Required]
        [MaxLength(20)]
        [Display(Name = "Articu")]
        [Column("ARTICU")]
        [Descripcion("DES: Codigo interno del articulo, ARTICULOS.CODIGO.")]
        [IsForeignKey(Tabla = "ARTICULOS", Campo = "CODIGO")]
        public string Articu { get; set; } // ARTICU (Length: 20)

        /// <summary>
        /// DES: Campo pisado: COSREP, PRELIS, BONIFI o PORUTI.
        /// </summary>
        [Required]
        [MaxLength(10)]
        [Display(Name = "Campo")]
        [Column("CAMPO")]
        [Descripcion("DES: Campo pisado: COSREP, PRELIS, BONIFI o PORUTI.")]
        public string Campo { get; set; } // CAMPO (Length: 10)

        /// <summary>
        /// DES: Valor que tenia el campo antes de este movimiento. Mismo ancho que ARTICULOS.COSREP, NUMERIC(15,4).
        /// </summary>
        [Display(Name = "Antes")]
        [Column("ANTES")]
        [Firebird("NUMERIC(15,4)")]
        [Descripcion("DES: Valor que tenia el campo antes de este movimiento. Mismo ancho que ARTICULOS.COSREP, NUMERIC(15,4).")]
        public decimal? Antes { get; set; } // ANTES

        /// <summary>
        /// DES: Valor que quedo tras el movimiento.
        /// </summary>
        [Display(Name = "Despues")]
        [Column("DESPUES")]
        [Firebird("NUMERIC(15,4)")]
        [Descripcion("DES: Valor que dejo este movimiento.")]
        public decimal? Despues { get; set; } // DESPUES

        /// <summary>
        /// DES: Texto anterior de STRBON o STRUTI. Vacio en costo de reposicion y precio de lista.
        /// LBL: Texto anterior
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "Texto anterior")]
        [Column("TEXANT")]
        [Descripcion("DES: Texto anterior de STRBON o STRUTI. Vacio en costo de reposicion y precio de lista.\nLBL: Texto anterior")]
        public string Texant { get; set; } // TEXANT (Length: 20)

        /// <summary>
        /// DES: Texto que quedo en STRBON o STRUTI. Vacio en costo de reposicion y precio de lista.
        /// LBL: Texto nuevo
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "Texto nuevo")]
        [Column("TEXDES")]
        [Descripcion("DES: Texto que quedo en STRBON o STRUTI. Vacio en costo de reposicion y precio de lista.\nLBL: Texto nuevo")]
        public string Texdes { get; set; } // TEXDES (Length: 20)

		#endregion

	}

}
