using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// A service contracted by one account for one branch. The primary key is CUENTA, NROSER,
    /// NOMBRE and SUCURSAL, so one account can hold the same service several times under different
    /// names or branches. SUCURSAL and CUENTA together must match a row in CRM_SUCURSALES.
    /// </summary>
    [Table("CRM_SERVICIOS_CUENTA")]
    [ClavePrimaria("PK_CRM_SERVICIOS_CUENTA")]
    [ClaveForanea("FK_CRM_SERVICIOS_CUENTA_CUENTA", "CUENTA", "CUENTAS", "NUMINT")]
    [ClaveForanea("FK_CRM_SERVICIOS_CUENTA_SERVICIO", "NROSER", "CRM_SERVICIOS", "NUMERO")]
    [ClaveForanea("FK_CRM_SERVICIOS_CUENTA_SUCURSAL", "SUCURSAL,CUENTA", "CRM_SUCURSALES", "NUMERO,CUENTA")]
    [ClaveForanea("FK_CRM_SERVICIOS_CUENTA_VERSION", "VERSION", "CRM_VERSIONES", "NUMERO")]
    public class Crm_Servicios_CuentaModel
    {
        /// <summary>
        /// primary key hereda del maestro
        /// </summary>
        [Comunes.Models.IsPrimaryKey, Required]
        [Display(Name = "Cuenta"), Column("CUENTA"), Comunes.Models.IsForeignKey(Tabla = "CUENTAS", Campo = "NUMINT")]
        public int Cuenta { get; set; }
        /// <summary>
        /// This is the NUMERO of the service in CRM_SERVICIOS.
        /// </summary>
        [Comunes.Models.IsPrimaryKey, Required]
        [Display(Name = "Nroser"), Column("NROSER"), Comunes.Models.IsForeignKey(Tabla = "CRM_SERVICIOS", Campo = "NUMERO")]
        public int Nroser { get; set; }
        /// <summary>
        /// primary key
        /// </summary>
        [Comunes.Models.IsPrimaryKey, Required, MaxLength(40)]
        [Display(Name = "Nombre"), Column("NOMBRE")]
        public string Nombre { get; set; }
        /// <summary>
        /// -1 para servicios por unidades como es el caso del Asistente virtual por unidades, para el caso de servicios ilimitados es 0
        /// </summary>
        [Display(Name = "Cantidad"), Column("CANTID")]
        public int? Cantid { get; set; }
        /// <summary>
        /// url de la api del servicio
        /// </summary>
        [MaxLength(250)]
        [Display(Name = "Urlapi"), Column("URLAPI")]
        public string Urlapi { get; set; }
        /// <summary>
        /// url de la web personalizada
        /// </summary>
        [MaxLength(250)]
        [Display(Name = "Urlweb"), Column("URLWEB")]
        public string Urlweb { get; set; }
        /// <summary>
        /// 1 si el servicio no puede ser usado porque fue cancelado
        /// </summary>
        [Display(Name = "Parado"), Column("PARADO")]
        public short? Parado { get; set; }
        /// <summary>
        /// 1 si es suspendido por falta de pago
        /// </summary>
        [Display(Name = "Estest"), Column("ESTEST")]
        public short? Estest { get; set; }
        /// <summary>
        /// Required, so every contracted service points to an existing CRM_VERSIONES row.
        /// </summary>
        [Required]
        [Display(Name = "Version"), Column("VERSION"), Comunes.Models.IsForeignKey(Tabla = "CRM_VERSIONES", Campo = "NUMERO")]
        public int Version { get; set; }
        /// <summary>
        /// This is part of the key. It pairs with Cuenta in the composite FK to CRM_SUCURSALES, so
        /// the branch has to belong to this same account.
        /// </summary>
        [Comunes.Models.IsPrimaryKey, Required]
        [Display(Name = "Sucursal"), Column("SUCURSAL"), Comunes.Models.IsForeignKey(Tabla = "CRM_SUCURSALES", Campo = "NUMERO")]
        public int Sucursal { get; set; }
        /// <summary>
        /// todo lo que necesita el software de este campo para configurarse desde una recepcion json
        /// </summary>
        [MaxLength(2147483647)]
        [Display(Name = "Config"), Column("CONFIG")]
        public string Config { get; set; }
        /// <summary>
        /// svg para reemplazar el logo de la empresa en presupuestos, recibos, etc
        /// </summary>
        [MaxLength(2147483647)]
        [Display(Name = "Svg_Logo_Horizontal"), Column("SVG_LOGO_HORIZONTAL")]
        public string Svg_Logo_Horizontal { get; set; }
        /// <summary>
        /// svg para reemplazar el logo de la empresa en presupuestos, recibos, etc
        /// </summary>
        [MaxLength(2147483647)]
        [Display(Name = "Svg_Logo_Vertical"), Column("SVG_LOGO_VERTICAL")]
        public string Svg_Logo_Vertical { get; set; }
        /// <summary>
        /// svg con el logo en forma de icono
        /// </summary>
        [MaxLength(2147483647)]
        [Display(Name = "Svg_Icon"), Column("SVG_ICON")]
        public string Svg_Icon { get; set; }
        /// <summary>
        /// guarda el id de licencia generado por crm que identifica de forma única que sabio fue activado desde ese cuit
        /// </summary>
        [MaxLength(40)]
        [Display(Name = "Licence_Key"), Column("LICENCE_KEY")]
        public string Licence_Key { get; set; }
    }
}
