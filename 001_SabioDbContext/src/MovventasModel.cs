using Comunes.Models;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <summary>  
    /// Relacion entre un contable y un vendedor.
    /// </summary>  
    /// <remarks>
    /// <para> Tabla: MOVVENTAS - CALVODOR</para>
    /// <para> Creada: 2023/02/13 - 22:37:06 </para>
    /// <para> Comentarios de Tabla: Relacion entre un contable y un vendedor. </para>
    /// </remarks> 
	[Table("MOVVENTAS")]
    [Descripcion("Relacion entre un contable y un vendedor.")]
    [ClavePrimaria("PK_MOVVENTAS")]
    [ClaveForanea("FK_MOVVENTAS", "VENDED", "VENDEDORES", "NUMERO")]
    [ClaveForanea("FK_MOVVENTAS_ASIENT", "ASIENT", "MOVCONTABLES", "ASIENT", AlBorrar = "CASCADE")]
	public class MovventasModel 
    /// <summary>  
    /// Campo ASIENT - Asient - integer - (Leyenda = Asiento) (Not Null) - Referencia de asiento de movimientos contables. 
    /// <para>Campo VENDED - Vended - numeric(4, 0) - (Leyenda = Vended) (Not Null) - Referencia del codigo del vendedor. </para>
    /// </summary>  
	{ 
        /// <summary>  
        /// Propiedad Asient, campo ASIENT [Asient] - Null: (Not Null), Key: SI, Default:    
        /// </summary>
        /// <remarks>
        /// Relacion con la tabla: movcontables <br/>
        /// Campos referenciados: ASIENT<br/>
        ///<br/>
        /// Al guardar los datos desde el cliente debe enviar datos para el siguiente campo
        /// <br/>(NUMERADOR: MOVCONTABLES = Insertar)
        /// <br/>(NUMERADOR: MOVCONTABLES = ASIENT)
        /// </remarks>
        [IsPrimaryKey]
        [IsForeignKey(Tabla = "MOVCONTABLES", Campo = "ASIENT")]
		[System.ComponentModel.DataAnnotations.Required]
		[Display(Name = "Asiento")]
		[Column("ASIENT")]
		public int Asient {get;set;}
	
        /// <summary>  
        /// Propiedad Vended, campo VENDED [Vended] - Null: (Not Null), Key: SI, Default:    
        /// </summary>
        /// <remarks>
        /// Relacion con la tabla: vendedores <br/>
        /// Campos referenciados: NUMERO<br/>
        ///<br/>
        /// Al guardar los datos desde el cliente debe enviar datos para el siguiente campo
        /// <br/>(NUMERADOR: VENDEDORES = unVendedor)
        /// <br/>(NUMERADOR: VENDEDORES = NUMERO)
        /// </remarks>
        [IsPrimaryKey]
        [IsForeignKey(Tabla = "VENDEDORES", Campo = "NUMERO")]
		[System.ComponentModel.DataAnnotations.Required]
		[Display(Name = "Vended")]
		[Column("VENDED")]
		public short Vended {get;set;}
	
    }//MovventasModel

}
