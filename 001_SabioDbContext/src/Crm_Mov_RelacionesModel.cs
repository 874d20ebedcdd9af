/*
 * Maps each row of CRM_MOV_RELACIONES, where every agent or client interaction is logged, onto one
 * class. Each property carries its column name, a display label and, for links, the table and
 * field it points to. The class-level attributes repeat those links as named constraints, so the
 * two sets must be edited together. Numero is the single primary key.
 */
using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// Each ClaveForanea gives the constraint name, the local column list, the target table and the
    /// target columns. The ORIGEN entry targets this same table, so one movement can point at
    /// another movement.
    /// </summary>
    [Table("CRM_MOV_RELACIONES")]
    [Descripcion("En modulo CRM, es la tabla principal para registrar cada interaccion de agente y/o cliente.")]
    [ClavePrimaria("PK_CRM_MOV_RELACIONES")]
    [ClaveForanea("FK_CRM_MOV_RELACIONES_AGENTE", "AGENTE", "CRM_AGENTES", "NUMERO")]
    [ClaveForanea("FK_CRM_MOV_RELACIONES_CONTACTO", "CUENTA,CONTACTO", "CRM_CONTACTOS", "CUENTA,CONTACTO")]
    [ClaveForanea("FK_CRM_MOV_RELACIONES_ESTADO", "ESTADO", "CRM_ESTADOS", "NUMERO")]
    [ClaveForanea("FK_CRM_MOV_RELACIONES_ORIGEN", "ORIGEN", "CRM_MOV_RELACIONES", "NUMERO")]
    [ClaveForanea("FK_CRM_MOV_RELACIONES_RELACION", "RELACION", "CRM_RELACIONES", "NUMERO")]
    public class Crm_Mov_RelacionesModel
    {
        /// <summary>
        /// numero y secuencial autoincremental
        /// </summary>
        [Comunes.Models.IsPrimaryKey, Required]
        [Display(Name = "Número"), Column("NUMERO")]
        public int Numero { get; set; }
        /// <summary>
        /// Relacion ties the movement to its incident header in CRM_RELACIONES. As a plain int it
        /// reads 0, not null, until it is set.
        /// </summary>
        [Display(Name = "Relacion"), Column("RELACION"), Comunes.Models.IsForeignKey(Tabla = "CRM_RELACIONES", Campo = "NUMERO")]
        public int Relacion { get; set; }
        /// <summary>
        /// The Firebird attribute stores the value as TIMESTAMP. Null means no time was recorded.
        /// </summary>
        [Display(Name = "Fechahora"), Column("FECHAHORA"), Firebird("TIMESTAMP")]
        public DateTime? Fechahora { get; set; }
        [Display(Name = "Estado"), Column("ESTADO"), Comunes.Models.IsForeignKey(Tabla = "CRM_ESTADOS", Campo = "NUMERO")]
        public int Estado { get; set; }
        /// <summary>
        /// Cuenta and Contacto together form one composite key into CRM_CONTACTOS, as the class
        /// attribute lists them in pair order. Changing one without the other breaks the link.
        /// </summary>
        [Display(Name = "Cuenta"), Column("CUENTA"), Comunes.Models.IsForeignKey(Tabla = "CRM_CONTACTOS", Campo = "CUENTA")]
        public int Cuenta { get; set; }
        [Display(Name = "Contacto"), Column("CONTACTO"), Comunes.Models.IsForeignKey(Tabla = "CRM_CONTACTOS", Campo = "CONTACTO")]
        public int Contacto { get; set; }
        [Display(Name = "Agente"), Column("AGENTE"), Comunes.Models.IsForeignKey(Tabla = "CRM_AGENTES", Campo = "NUMERO")]
        public int Agente { get; set; }
        /// <summary>
        /// This is a self-reference to another row's NUMERO in the same table.
        /// </summary>
        [Display(Name = "Origen"), Column("ORIGEN"), Comunes.Models.IsForeignKey(Tabla = "CRM_MOV_RELACIONES", Campo = "NUMERO")]
        public int Origen { get; set; }
        /// <summary>
        /// Because it is nullable, an unset value stays null rather than 0.
        /// </summary>
        [Display(Name = "Interno"), Column("INTERNO")]
        public short? Interno { get; set; }

    }
}
