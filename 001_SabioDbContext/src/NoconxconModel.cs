using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <remarks>
    /// <para> Tabla: NOCONXCON - CALVODOR</para>
    /// <para> Creada: 2022/07/30 - 20:00:44 </para>
    /// <para> Comentarios de Tabla: Relación entre movimientos contables y movimientos no contables. </para>
    /// </remarks> 
	[Table("NOCONXCON")]
    [ClavePrimaria("PK_NOCONXCON")]
    [ClaveForanea("FK_NOCONXCO_REFERENCE_MOVCONTA", "NUMCON", "MOVCONTABLES", "ASIENT")]
    [ClaveForanea("FK_NOCONXCO_REFERENCE_MOVNOCON", "NUMNCO", "MOVNOCONTABLES", "NUMINT")]
	public class NoconxconModel 
    /// <summary>  
    /// Campo NUMNCO - Numnco - integer - (Not Null) - Numérico del movimiento no contable. 
    /// <para>Campo NUMCON - Numcon - integer - (Not Null) - Numérico del movimiento contable. </para>
    /// </summary>  
	{ 
        /// <summary>  
        /// Propiedad Numnco, campo NUMNCO [Numnco] - Null: (Not Null), Key: SI, Default:    
        /// </summary>
        /// <remarks>
        /// Relacion con la tabla: movnocontables <br/>
        /// Campos referenciados: NUMINT<br/>
        /// </remarks>
        [IsPrimaryKey]
        [IsForeignKey(Tabla = "MOVNOCONTABLES", Campo = "NUMINT")]
		[System.ComponentModel.DataAnnotations.Required]
		[Display(Name = "Numnco")]
		[Column("NUMNCO")]
		public int Numnco {get;set;}
	
        /// <summary>  
        /// Propiedad Numcon, campo NUMCON [Numcon] - Null: (Not Null), Key: SI, Default:    
        /// </summary>
        /// <remarks>
        /// Relacion con la tabla: movcontables <br/>
        /// Campos referenciados: ASIENT<br/>
        /// </remarks>
        [IsPrimaryKey]
        [IsForeignKey(Tabla = "MOVCONTABLES", Campo = "ASIENT")]
		[System.ComponentModel.DataAnnotations.Required]
		[Display(Name = "Numcon")]
		[Column("NUMCON")]
		public int Numcon {get;set;}
	
    }//NoconxconModel

}
