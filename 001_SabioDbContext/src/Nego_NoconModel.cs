using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <remarks>
    /// <para> Tabla: NEGO_NOCON - CALVODOR</para>
    /// <para> Creada: 2022/09/11 - 19:39:23 </para>
    /// </remarks> 
	[Table("NEGO_NOCON")]
    [ClavePrimaria("PK_NEGO_NOCON")]
    [ClaveForanea("FK_NEGO_NOCON_NEGOCI", "NEGOCI", "NEGOCIACIONES", "NUMERO")]
    [ClaveForanea("FK_NEGO_NOCON_NOCONT", "NOCONT", "DETMOVNOCONART", "NUMINT", AlBorrar = "CASCADE")]
	public class Nego_NoconModel 
    /// <summary>  
    /// Campo NEGOCI - Negoci - numeric(7, 0) - (Not Null) - Numero de la negociación. 
    /// <para>Campo NOCONT - Nocont - integer - (Not Null) - Identificación del asiento no contable. </para>
    /// </summary>  
	{ 
        /// <summary>  
        /// Propiedad Negoci, campo NEGOCI [Negoci] - Null: (Not Null), Key: SI, Default:    
        /// </summary>
        /// <remarks>
        /// Relacion con la tabla: negociaciones <br/>
        /// Campos referenciados: NUMERO<br/>
        /// </remarks>
        [IsPrimaryKey]
        [IsForeignKey(Tabla = "NEGOCIACIONES", Campo = "NUMERO")]
		[System.ComponentModel.DataAnnotations.Required]
		[Display(Name = "Negoci")]
		[Column("NEGOCI")]
		public int Negoci {get;set;}
	
        /// <summary>  
        /// Propiedad Nocont, campo NOCONT [Nocont] - Null: (Not Null), Key: SI, Default:    
        /// </summary>
        /// <remarks>
        /// Relacion con la tabla: detmovnocontables <br/>
        /// Campos referenciados: NUMINT<br/>
        /// </remarks>
        [IsPrimaryKey]
        [IsForeignKey(Tabla = "DETMOVNOCONART", Campo = "NUMINT")]
		[System.ComponentModel.DataAnnotations.Required]
		[Display(Name = "Nocont")]
		[Column("NOCONT")]
		public int Nocont {get;set;}
	
    }//Nego_NoconModel

}
