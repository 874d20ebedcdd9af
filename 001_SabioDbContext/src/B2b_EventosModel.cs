/*
 * Maps B2B_EVENTOS: each row records one action inside a B2B store visit, with a type code plus
 * whichever optional measure fields suit that type. Keys come from the GEN_B2B_EVENTOS generator
 * named by SabioPkGenerator. Only indexes are declared, with no foreign keys. The indexes serve
 * lookups by article, by account, by date, by visit and by type over time.
 */
using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    [Table("B2B_EVENTOS")]
    [Descripcion("Un hecho dentro de una visita a la tienda B2B: ingreso, pantalla, busqueda, ficha, carrito, pedido, descarga o error. Lo masivo del catalogo no va aca: va a VERSIONES.\nGEN: GEN_B2B_EVENTOS")]
    [ClavePrimaria("PK_B2B_EVENTOS")]
    [Indice("IDX_B2B_EVENTOS_CODART", "CODART,FECHA")]
    [Indice("IDX_B2B_EVENTOS_CTACTE", "CTACTE,FECHA")]
    [Indice("IDX_B2B_EVENTOS_FECHA", "FECHA")]
    [Indice("IDX_B2B_EVENTOS_SESION", "SESION")]
    [Indice("IDX_B2B_EVENTOS_TIPO", "TIPO,FECHA")]
    [SabioPkGenerator("GEN_B2B_EVENTOS")]

    public  class B2b_EventosModel
    {
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        [Descripcion("DES: Numero del evento. Lo asigna GEN_B2B_EVENTOS. BIGINT por el volumen.")]
        public long Numero { get; set; }
        
        [Display(Name = "Visita")]
        [Column("SESION")]
        [Descripcion("DES: Visita, B2B_SESIONES.NUMERO. Vacia en un ingreso fallido. No es foreign key para que frmGenerar la deje nullable.\nLBL: Visita")]
        public int? Sesion { get; set; }
        
        [Required]
        [Display(Name = "Fecha")]
        [Column("FECHA")]
        [Firebird("TIMESTAMP")]
        [Descripcion("DES: Cuando paso.")]
        public DateTime Fecha { get; set; }
        
        /// <summary>
        /// Tipo decides which optional fields are filled. For example, a BUSQUEDA row carries the
        /// search term in Texto and the hit count in Result. An AGREGA row carries Codart, Cantid
        /// and Import.
        /// </summary>
        [Required]
        [MaxLength(12)]
        [Display(Name = "Tipo")]
        [Column("TIPO")]
        [Descripcion("DES: Que paso: INGRESO, FALLIDO, PANTALLA, BUSQUEDA, FILTRO, FICHA, AGREGA, CANTIDAD, QUITA, RECHAZO, PEDIDO, COTIZA, CLIENTE, IMPORTA, ANUNCIO, DESCARGA o ERROR.")]
        public string Tipo { get; set; }
        
        [Display(Name = "Cuenta")]
        [Column("CTACTE")]
        [Descripcion("DES: Cuenta en la que actuaba, CUENTAS.NUMINT. El vendedor la cambia dentro de la visita.\nLBL: Cuenta")]
        public int? Ctacte { get; set; }
        
        [MaxLength(20)]
        [Display(Name = "Código")]
        [Column("CODART")]
        [Descripcion("DES: Articulo, mismo largo que CARRITO.CODART. Vacio en QUITA cuando vacio el carrito.")]
        public string? Codart { get; set; }
        
        /// <summary>
        /// Cantid maps to NUMERIC(15,3) and Import to NUMERIC(15,2), so the database keeps three
        /// and two decimals; a quantity such as 1.2345 is not stored exactly.
        /// </summary>
        [Display(Name = "Cantidad")]
        [Column("CANTID")]
        [Firebird("NUMERIC(15,3)")]
        [Descripcion("DES: Cantidad agregada, quitada o pedida.")]
        public decimal? Cantid { get; set; }
        
        [Display(Name = "Importe")]
        [Column("IMPORT")]
        [Firebird("NUMERIC(15,2)")]
        [Descripcion("DES: Importe del renglon o total del pedido.\nLBL: Importe")]
        public decimal? Import { get; set; }
        
        [Display(Name = "Nro.Interno")]
        [Column("NUMINT")]
        [Descripcion("DES: Lo que se genero o se toco: el pedido en MOVNOCONTABLES, el anuncio, el catalogo PDF.")]
        public int? Numint { get; set; }
        
        /// <summary>
        /// Texto holds at most 200 characters across all its uses, so a long error message or
        /// search term can exceed it.
        /// </summary>
        [MaxLength(200)]
        [Display(Name = "Texto")]
        [Column("TEXTO")]
        [Descripcion("DES: Termino buscado, pantalla, motivo del rechazo, mail probado en un ingreso fallido o mensaje de error. Nunca una clave.\nLBL: Texto")]
        public string? Texto { get; set; }
        
        [Display(Name = "Resultado")]
        [Column("RESULT")]
        [Descripcion("DES: Resultados de la busqueda, posicion del clic o renglones del pedido.\nLBL: Resultado")]
        public int? Result { get; set; }
        
        /// <summary>
        /// Datos is capped at 1000 characters; MaxLength does not trim, so a longer JSON string
        /// fails validation wherever the model is validated.
        /// </summary>
        [MaxLength(1000)]
        [Display(Name = "Datos")]
        [Column("DATOS")]
        [Descripcion("DES: JSON corto con lo extra: filtros, etiqueta, desde donde agrego, tiempo de respuesta.\nLBL: Datos")]
        public string? Datos { get; set; }
        
    }
}
