using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <remarks>
    /// <para> Tabla: NEGO_CONTABLES - CALVODOR</para>
    /// <para> Creada: 2023/02/22 - 04:53:49 </para>
    /// </remarks> 
	[Table("NEGO_CONTABLES")]
    [ClavePrimaria("PK_NEGO_CONTABLES")]
    [ClaveForanea("FK_NEGO_CONTABLES_ASIREG", "ASIENT,REGLON", "DETMOVCONTABLES", "ASIENT,REGLON", AlBorrar = "CASCADE")]
    [ClaveForanea("FK_NEGO_CONTABLES_NEGOCI", "NEGOCI", "NEGOCIACIONES", "NUMERO")]
	public class Nego_ContablesModel 
    /// <summary>  
    /// Campo NEGOCI - Negoci - numeric(7, 0) - (Not Null) - Numero de la negociación. 
    /// <para>Campo ASIENT - Asient - integer - (Not Null) - Identificación del asiento contable. </para>
    /// <para>Campo REGLON - Reglon - smallint - (Not Null) - Numero de renglon del detalle. </para>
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
        /// Propiedad Asient, campo ASIENT [Asient] - Null: (Not Null), Key: SI, Default:    
        /// </summary>
        /// <remarks>
        /// Relacion con la tabla: detmovcontables <br/>
        /// Campos referenciados: ASIENT<br/>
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
        /// </remarks>
        [IsPrimaryKey]
        [IsForeignKey(Tabla = "DETMOVCONTABLES", Campo = "REGLON")]
		[System.ComponentModel.DataAnnotations.Required]
		[Display(Name = "Renglón")]
		[Column("REGLON")]
		public short Reglon {get;set;}
	
    }//Nego_ContablesModel

}
