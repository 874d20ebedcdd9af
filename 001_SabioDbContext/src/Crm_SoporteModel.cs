using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// One row per PC reachable over RustDesk, keyed by its RustDesk ID. Deleting the linked
    /// account or Sabio equipment sets CUENTA or EQUIPO_ID to null instead of removing the PC.
    /// Lookups by account or by CUIT are indexed.
    /// </summary>
    [Table("CRM_SOPORTE")]
    [Descripcion("Directorio de acceso remoto (MelvaZa Soporte / RustDesk). Lo escribe el instalador; no depende de la suscripcion.")]
    [ClavePrimaria("PK_CRM_SOPORTE")]
    [ClaveForanea("FK_CRM_SOPORTE_CUENTA", "CUENTA", "CUENTAS", "NUMINT", AlBorrar = "SET NULL")]
    [ClaveForanea("FK_CRM_SOPORTE_EQUIPO", "EQUIPO_ID", "CRM_EQUIPOS", "ID", AlBorrar = "SET NULL")]
    [Indice("IDX_CRM_SOPORTE_CUENTA", "CUENTA")]
    [Indice("IDX_CRM_SOPORTE_CUIT", "CUIT")]
    public class Crm_SoporteModel
    {
        /// <summary>
        /// ID de la PC en RustDesk; es la clave de quien avisa
        /// </summary>
        [Comunes.Models.IsPrimaryKey, Required, MaxLength(20)]
        [Display(Name = "Rustid"), Column("RUSTID")]
        [Descripcion("ID de RustDesk de la PC.")]
        public string Rustid { get; set; }
        /// <summary>
        /// nombre del equipo para identificarlo, lo pone el instalador y se edita en el portal
        /// </summary>
        [MaxLength(60)]
        [Display(Name = "Nombre"), Column("NOMBRE")]
        [Descripcion("Nombre puesto al instalar; despues se edita en el portal.")]
        public string Nombre { get; set; }
        /// <summary>
        /// CUIT con guiones, obligatorio para que el equipo se identifique y hable
        /// </summary>
        [Required, MaxLength(13)]
        [Display(Name = "Cuit"), Column("CUIT")]
        [Descripcion("CUIT escrito al instalar, formato 12-12345678-1.")]
        public string Cuit { get; set; }
        /// <summary>
        /// cuenta del CRM, la resuelve el CUIT o se vincula a mano
        /// </summary>
        [Display(Name = "Cuenta"), Column("CUENTA")]
        [Descripcion("Cuenta del CRM resuelta por el CUIT o vinculada a mano.")]
        [Comunes.Models.IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")]
        public int? Cuenta { get; set; }
        /// <summary>
        /// sucursal del cliente de la que el equipo es invitado; se toma del equipo de Sabio si esta vinculado, o se elige en el portal
        /// </summary>
        [Display(Name = "Sucursal"), Column("SUCURSAL")]
        [Descripcion("Sucursal del cliente: la del equipo de Sabio vinculado o elegida en el portal.")]
        public int? Sucursal { get; set; }
        /// <summary>
        /// equipo de Sabio vinculado; el enlace se hace por hardware, por ID de RustDesk o a mano
        /// </summary>
        [MaxLength(32)]
        [Display(Name = "Equipo_Id"), Column("EQUIPO_ID")]
        [Descripcion("Equipo de Sabio vinculado (CRM_EQUIPOS.ID), por hardware, por ID de RustDesk o a mano.")]
        [Comunes.Models.IsForeignKey(Tabla = "CRM_EQUIPOS", Campo = "ID")]
        public string Equipo_Id { get; set; }
        /// <summary>
        /// hardware ID calculado por el instalador; sirve para vincular cuando el equipo aun no existe
        /// </summary>
        [MaxLength(32)]
        [Display(Name = "Hardid"), Column("HARDID")]
        [Descripcion("Hardware ID que calculo el instalador (puede no coincidir con el de Sabio en una VM).")]
        public string Hardid { get; set; }
        /// <summary>
        /// nombre de la maquina en Windows
        /// </summary>
        [MaxLength(60)]
        [Display(Name = "Maquina"), Column("MAQUINA")]
        [Descripcion("Nombre de Windows.")]
        public string Maquina { get; set; }
        /// <summary>
        /// This is the public IP as text. 40 characters is enough to hold an IPv6 address.
        /// </summary>
        [MaxLength(40)]
        [Display(Name = "Ippublica"), Column("IPPUBLICA")]
        public string Ippublica { get; set; }
        /// <summary>
        /// version del instalador con la que se dio de alta o se actualizo
        /// </summary>
        [MaxLength(20)]
        [Display(Name = "Version"), Column("VERSION")]
        [Descripcion("Version del instalador de soporte.")]
        public string Version { get; set; }
        /// <summary>
        /// 0 activo, 1 baja; una baja deja de recibir avisos y ya no se reactiva con heartbeat
        /// </summary>
        [Required]
        [Display(Name = "Estado"), Column("ESTADO"), Defecto("0")]
        [Descripcion("0 activo, 1 baja. Una baja solo se reactiva reinstalando.")]
        public short Estado { get; set; }
        /// <summary>
        /// This is the time of first registration. It is nullable and set by whoever inserts the
        /// row.
        /// </summary>
        [Display(Name = "Alta"), Column("ALTA"), Firebird("TIMESTAMP")]
        public DateTime? Alta { get; set; }
        /// <summary>
        /// ultimo aviso de vida del equipo, el estado en linea sale de este campo
        /// </summary>
        [Display(Name = "Ultaviso"), Column("ULTAVISO"), Firebird("TIMESTAMP")]
        [Descripcion("Ultimo aviso del equipo; en linea si fue en los ultimos 5 minutos.")]
        public DateTime? Ultaviso { get; set; }
    }
}
