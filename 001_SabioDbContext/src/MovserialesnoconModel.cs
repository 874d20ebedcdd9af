using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>  
    /// Relacion del detalle de articulo de un mov no contable y los nros de serie o lote.
    /// </summary>  
    /// <remarks>
    /// <para> Tabla: MOVSERIALESNOCON - CALVODOR</para>
    /// <para> Creada: 2023/02/13 - 22:43:17 </para>
    /// <para> Comentarios de Tabla: Relacion del detalle de articulo de un mov no contable y los nros de serie o lote. </para>
    /// </remarks> 
	[Table("MOVSERIALESNOCON")]
    [Descripcion("Relacion del detalle de articulo de un mov no contable y los nros de serie o lote.")]
    [ClavePrimaria("PK_MOVSERIALESNOCON")]
    [ClaveForanea("FK_MOVSERIALESNOCON_NOCONT", "NOCONT", "DETMOVNOCONART", "NUMINT")]
    [ClaveForanea("FK_MOVSERIALESNOCON_NROSER", "NROSER", "SERIALES", "NUMINT")]
	public class MovserialesnoconModel 
    /// <summary>  
    /// Campo NOCONT - Nocont - integer - (Leyenda = Nocont) (Not Null) - Referencia del movimiento no contable del detalle del articulo del movimiento no contable interno. 
    /// <para>Campo NROSER - Nroser - integer - (Leyenda = Nroser) (Not Null) - Referencia del movimiento de serie de los movimientos no contables. </para>
    /// <para>Campo CANTID - Cantid - decimal(27, 5) - Cantidad por articulo. </para>
    /// </summary>  
	{ 
        /// <summary>  
        /// Propiedad Nocont, campo NOCONT [Nocont] - Null: (Not Null), Key: SI, Default:    
        /// </summary>
        /// <remarks>
        /// Relacion con la tabla: detmovnocontables <br/>
        /// Campos referenciados: NUMINT<br/>
        ///<br/>
        /// Al guardar los datos desde el cliente debe enviar datos para el siguiente campo
        /// <br/>(NUMERADOR: DET_MOV = unMov)
        /// <br/>(NUMERADOR: DET_MOV = NUMINT)
        /// </remarks>
        [IsPrimaryKey]
        [IsForeignKey(Tabla = "DETMOVNOCONART", Campo = "NUMINT")]
		[System.ComponentModel.DataAnnotations.Required]
		[Display(Name = "Nocont")]
		[Column("NOCONT")]
		public int Nocont {get;set;}
	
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
	
    }//MovserialesnoconModel

}
