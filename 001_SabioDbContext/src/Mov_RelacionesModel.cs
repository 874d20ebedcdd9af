using Comunes.Models;
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;

namespace SabioDbContext
{
    /// <remarks>
    /// <para> Tabla: MOV_RELACIONES - CALVODOR</para>
    /// <para> Creada: 2023/03/29 - 23:56:17 </para>
    /// <para> Comentarios de Tabla: Relaciones de usuarios con cuentas. </para>
    /// </remarks> 
	[Table("MOV_RELACIONES")]
    [ClavePrimaria("PK_MOV_RELACIONES")]
    [ClaveForanea("FK_MOV_RELA_REFERENCE_CUENTAS", "CUENTA", "CUENTAS", "NUMINT")]
    [ClaveForanea("FK_MOV_RELA_REFERENCE_ESTADOS_", "ESTADO", "ESTADOS_RELACIONES", "NUMERO")]
    [ClaveForanea("FK_MOV_RELA_REFERENCE_NUMMOT", "NUMMOT", "MOTIVOS", "NUMERO")]
    [ClaveForanea("FK_MOV_RELA_REFERENCE_RESPONSA", "RESPON", "RESPONSABLES_RELACIONES", "NUMERO")]
    [ClaveForanea("FK_MOV_RELA_REFERENCE_TIPO_REL", "TIPREL", "TIPO_RELACIONES", "NUMERO")]
    [ClaveForanea("FK_MOV_RELA_REFERENCE_USUARI", "USUARI", "USUARIOS", "NUMERO")]
	public class Mov_RelacionesModel 
    /// <summary>  
    /// Campo NUMERO - Numero - numeric(7, 0) - (Not Null) - Numero de la relacion. 
    /// <para>Campo TIPREL - Tiprel - numeric(4, 0) - Tipo de relacion de la comunicacion. </para>
    /// <para>Campo CUENTA - Cuenta - numeric(7, 0) - Cuenta a la que se enviara la comunicacion. </para>
    /// <para>Campo ESTADO - Estado - numeric(4, 0) - Estado de la comunicacion. </para>
    /// <para>Campo FECALT - Fecalt - date -  - Fecha de alta de la comunicacion. </para>
    /// <para>Campo HORALT - Horalt - time -  - Hora de alta de la comunicacion. </para>
    /// <para>Campo DESPRO - Despro - varchar(2500) -  - Descripcion de la comunicacion propia. </para>
    /// <para>Campo FECVEN - Fecven - date -  - Fecha de vencimiento de la comunicacion. </para>
    /// <para>Campo HORVEN - Horven - time -  - Hora de vencimiento de la comunicacion. </para>
    /// <para>Campo DESSOL - Dessol - varchar(2500) -  - Descripcion de la comunicacion solicitada. </para>
    /// <para>Campo RESPON - Respon - numeric(4, 0) - Responsable de la comunicacion. </para>
    /// <para>Campo FECREA - Fecrea - date -  - Fecha de respuesta de la comunicacion. </para>
    /// <para>Campo HORREA - Horrea - time -  - Hora de respuesta de la comunicacion. </para>
    /// <para>Campo NUMMOT - Nummot - numeric(4, 0) - (Not Null) Descripcion: Motivo de la comunicacion. [1-Consulta, 2-Reclamo, 3-Informacion General] </para>
    /// <para>Campo PAGO - Pago - numeric(4, 0) -  Descripcion: Indica si la relacion se trata de un pago. [0-No se trata de un pago, 1-Se trata de un pago] </para>
    /// <para>Campo USUARI - Usuari - numeric(4, 0) - (Not Null) Descripcion: Usuario asociado a la relacion. </para>
    /// </summary>  
	{ 
        /// <summary>  
        /// Propiedad Numero, campo NUMERO [Numero] - Null: (Not Null), Key: NO, Default:    
        /// </summary>
        /// <remarks>
        /// 0 = Significa institucion	
        /// </remarks>
        [IsPrimaryKey]
		[System.ComponentModel.DataAnnotations.Required]
		[Display(Name = "Número")]
		[Column("NUMERO")]
		public int Numero {get;set;}
	
        /// <summary>  
        /// Propiedad Tiprel, campo TIPREL [Tiprel] - Null: (Not Null), Key: NO, Default:    
        /// </summary>
        /// <remarks>
        /// Relacion con la tabla: tipo_relaciones <br/>
        /// Campos referenciados: NUMERO<br/>
        /// </remarks>
        [IsForeignKey(Tabla = "TIPO_RELACIONES", Campo = "NUMERO")]
		[Display(Name = "Tiprel")]
		[Column("TIPREL")]
		public short Tiprel {get;set;}
	
        /// <summary>  
        /// Propiedad Cuenta, campo CUENTA [Cuenta] - Null: (Not Null), Key: NO, Default:    
        /// </summary>
        /// <remarks>
        /// Relacion con la tabla: cuentas <br/>
        /// Campos referenciados: NUMINT<br/>
        /// </remarks>
        [IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")]
		[Display(Name = "Cuenta")]
		[Column("CUENTA")]
		public int Cuenta {get;set;}
	
        /// <summary>  
        /// Propiedad Estado, campo ESTADO [Estado] - Null: (Not Null), Key: NO, Default:    
        /// </summary>
        /// <remarks>
        /// Relacion con la tabla: estados_relaciones <br/>
        /// Campos referenciados: NUMERO<br/>
        /// </remarks>
        [IsForeignKey(Tabla = "ESTADOS_RELACIONES", Campo = "NUMERO")]
		[Display(Name = "Estado")]
		[Column("ESTADO")]
		public short Estado {get;set;}
	
        /// <summary>  
        /// Propiedad Fecalt, campo FECALT [Fecalt] - Null: (Not Null), Key: NO, Default:    
        /// </summary>
        /// <remarks>
        /// Tipo de datos genérico: DateTime 
        /// </remarks>
		[Display(Name = "F.Alta")]
		[Column("FECALT")]
		public DateTime? Fecalt {get;set;}
	
        /// <summary>  
        /// Propiedad Horalt, campo HORALT [Horalt] - Null: (Not Null), Key: NO, Default:    
        /// </summary>
        /// <remarks>
        /// Tipo de datos genérico: TimeSpan 
        /// </remarks>
		[Display(Name = "Horalt")]
		[Column("HORALT")]
		public TimeSpan? Horalt {get;set;}
	
        /// <summary>  
        /// Propiedad Despro, campo DESPRO [Despro] - Null: (Not Null), Key: NO, Default:    
        /// </summary>
        /// <remarks>
        /// La extensión máxima del campo es de 2500 caracteres 
        /// </remarks>
        [MaxLength(2500)]
		[Display(Name = "Despro")]
		[Column("DESPRO")]
		public string Despro {get;set;}
	
        /// <summary>  
        /// Propiedad Fecven, campo FECVEN [Fecven] - Null: (Not Null), Key: NO, Default:    
        /// </summary>
        /// <remarks>
        /// Tipo de datos genérico: DateTime 
        /// </remarks>
		[Display(Name = "Fecven")]
		[Column("FECVEN")]
		public DateTime? Fecven {get;set;}
	
        /// <summary>  
        /// Propiedad Horven, campo HORVEN [Horven] - Null: (Not Null), Key: NO, Default:    
        /// </summary>
        /// <remarks>
        /// Tipo de datos genérico: TimeSpan 
        /// </remarks>
		[Display(Name = "Horven")]
		[Column("HORVEN")]
		public TimeSpan? Horven {get;set;}
	
        /// <summary>  
        /// Propiedad Dessol, campo DESSOL [Dessol] - Null: (Not Null), Key: NO, Default:    
        /// </summary>
        /// <remarks>
        /// La extensión máxima del campo es de 2500 caracteres 
        /// </remarks>
        [MaxLength(2500)]
		[Display(Name = "Dessol")]
		[Column("DESSOL")]
		public string Dessol {get;set;}
	
        /// <summary>  
        /// Propiedad Respon, campo RESPON [Respon] - Null: (Not Null), Key: NO, Default:    
        /// </summary>
        /// <remarks>
        /// Relacion con la tabla: responsables_relaciones <br/>
        /// Campos referenciados: NUMERO<br/>
        /// </remarks>
        [IsForeignKey(Tabla = "RESPONSABLES_RELACIONES", Campo = "NUMERO")]
		[Display(Name = "Respon")]
		[Column("RESPON")]
		public short Respon {get;set;}
	
        /// <summary>  
        /// Propiedad Fecrea, campo FECREA [Fecrea] - Null: (Not Null), Key: NO, Default:    
        /// </summary>
        /// <remarks>
        /// Tipo de datos genérico: DateTime 
        /// </remarks>
		[Display(Name = "Fecrea")]
		[Column("FECREA")]
		public DateTime? Fecrea {get;set;}
	
        /// <summary>  
        /// Propiedad Horrea, campo HORREA [Horrea] - Null: (Not Null), Key: NO, Default:    
        /// </summary>
        /// <remarks>
        /// Tipo de datos genérico: TimeSpan 
        /// </remarks>
		[Display(Name = "Horrea")]
		[Column("HORREA")]
		public TimeSpan? Horrea {get;set;}
	
        /// <summary>  
        /// Propiedad Nummot, campo NUMMOT [Nummot] - Null: (Not Null), Key: NO, Default:    
        /// </summary>
        /// <remarks>
        /// Relacion con la tabla: motivos <br/>
        /// Campos referenciados: NUMERO<br/>
        /// </remarks>
        [System.ComponentModel.DataAnnotations.Required]
        [IsForeignKey(Tabla = "MOTIVOS", Campo = "NUMERO")]
		[Display(Name = "Nummot")]
		[Defecto("1")]
		[Column("NUMMOT")]
		public short Nummot {get;set;}
	
        /// <summary>  
        /// Propiedad Pago, campo PAGO [Pago] - Null: (Not Null), Key: NO, Default:    
        /// </summary>
        /// <remarks>
        /// Tipo de datos genérico: short 
        /// </remarks>
		[Display(Name = "Pago")]
		[Column("PAGO")]
		public short? Pago {get;set;}
	
        /// <summary>  
        /// Propiedad Usuari, campo USUARI [Usuari] - Null: (Not Null), Key: NO, Default:    
        /// </summary>
        /// <remarks>
        /// Relacion con la tabla: usuarios <br/>
        /// Campos referenciados: NUMERO<br/>
        /// </remarks>
        [System.ComponentModel.DataAnnotations.Required]
        [IsForeignKey(Tabla = "USUARIOS", Campo = "NUMERO")]
		[Display(Name = "Usuari")]
		[Defecto("1")]
		[Column("USUARI")]
		public short Usuari {get;set;}
	
    }//Mov_RelacionesModel

}
