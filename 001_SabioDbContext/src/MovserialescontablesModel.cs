using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>  
    /// Relacion del detalle de articulo de un mov contable y los nros de serie o lote.
    /// </summary>  
    /// <remarks>
    /// <para> Tabla: MOVSERIALESCONTABLES - CALVODOR</para>
    /// <para> Creada: 2023/02/02 - 03:39:28 </para>
    /// <para> Comentarios de Tabla: Relacion del detalle de articulo de un mov contable y los nros de serie o lote. </para>
    /// </remarks> 
	[Table("MOVSERIALESCONTABLES")]
    [Descripcion("Relacion del detalle de articulo de un mov contable y los nros de serie o lote.")]
    [ClavePrimaria("PK_MOVSERIALESCONTABLES")]
    [ClaveForanea("FK_MOVSERIALESCONTABLES_ASIREG", "ASIENT,REGLON", "DETMOVCONTABLES", "ASIENT,REGLON")]
    [ClaveForanea("FK_MOVSERIALESCONTABLES_NROSER", "NROSER", "SERIALES", "NUMINT")]
	public class MovserialescontablesModel 
    /// <summary>  
    /// Campo ASIENT - Asient - integer - (Leyenda = Asiento) (Not Null) - Referencia de asiento del detalle del articulo del movimiento contable interno. 
    /// <para>Campo REGLON - Reglon - smallint - (Leyenda = Renglón) (Not Null) - Referencia del renglon del detalle del articulo del movimiento contable interno. </para>
    /// <para>Campo NROSER - Nroser - integer - (Leyenda = Nroser) (Not Null) - Referencia de serie de los movimientos contables. </para>
    /// <para>Campo CANTID - Cantid - decimal(27, 5) - Cantidad de seriales por articulo. </para>
    /// </summary>  
	{ 
        /// <summary>  
        /// Propiedad Asient, campo ASIENT [Asient] - Null: (Not Null), Key: SI, Default:    
        /// </summary>
        /// <remarks>
        /// Relacion con la tabla: detmovcontables <br/>
        /// Campos referenciados: ASIENT<br/>
        ///<br/>
        /// Al guardar los datos desde el cliente debe enviar datos para el siguiente campo
        /// <br/>(NUMERADOR: DET_MOV = unAsiento)
        /// <br/>(NUMERADOR: DET_MOV = ASIENT)
        /// </remarks>
        [IsPrimaryKey]
        [IsForeignKey(Tabla = "DETMOVCONTABLES", Campo = "ASIENT")]
		[System.ComponentModel.DataAnnotations.Required]
		[Display(Name = "Asiento")]
		[Column("ASIENT")]
		public int Asient {get;set;}
	
        /// <summary>  
        /// Propiedad Reglon, campo REGLON [Reglon] - Null: (Not Null), Key: SI, Default:    
        /// </summary>
        /// <remarks>
        /// Relacion con la tabla: detmovcontables <br/>
        /// Campos referenciados: REGLON<br/>
        ///<br/>
        /// Al guardar los datos desde el cliente debe enviar datos para el siguiente campo
        /// <br/>(NUMERADOR: DET_MOV = unRenglon)
        /// <br/>(NUMERADOR: DET_MOV = REGLON)
        /// </remarks>
        [IsPrimaryKey]
        [IsForeignKey(Tabla = "DETMOVCONTABLES", Campo = "REGLON")]
		[System.ComponentModel.DataAnnotations.Required]
		[Display(Name = "Renglón")]
		[Column("REGLON")]
		public short Reglon {get;set;}
	
        /// <summary>  
        /// Propiedad Nroser, campo NROSER [Nroser] - Null: (Not Null), Key: SI, Default:    
        /// </summary>
        /// <remarks>
        /// Relacion con la tabla: seriales <br/>
        /// Campos referenciados: NUMINT<br/>
        ///<br/>
        /// Al guardar los datos desde el cliente debe enviar datos para el siguiente campo
        /// <br/>(NUMERADOR: SERIALES = Insertar)
        /// <br/>(NUMERADOR: SERIALES = NUMINT)
        /// </remarks>
        [IsPrimaryKey]
        [IsForeignKey(Tabla = "SERIALES", Campo = "NUMINT")]
		[System.ComponentModel.DataAnnotations.Required]
		[Display(Name = "Nroser")]
		[Column("NROSER")]
		public int Nroser {get;set;}
	
        /// <summary>  
        /// Propiedad Cantid, campo CANTID [Cantid] - Null: (Puede ser Null), Key: NO, Default:    
        /// </summary>
        /// <remarks>
        /// Tipo de datos genérico: decimal 
        /// </remarks>
        [Firebird("MONTOS")]
		[Display(Name = "Cantidad")]
		[Column("CANTID")]
		public decimal? Cantid {get;set;}
	
    }//MovserialescontablesModel

}
