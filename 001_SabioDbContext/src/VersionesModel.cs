using System;
using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;

namespace SabioDbContext
{
    /// <summary>
    /// One closed step of a reversible bulk change. Undoing or restoring never edits the row; it
    /// inserts a new row with ACCION REVIERTE or RESTAURA and REVIERTE pointing at the earlier
    /// NUMERO. After insert only REVERTIDO and DEPURA may change. NUMERO comes from GEN_VERSIONES,
    /// not from the caller.
    /// </summary>
    [Table("VERSIONES")]
    [Descripcion("Una accion masiva que se puede revertir, o su reversion o restauracion. Cada fila es una version cerrada: revertir crea otra fila y no pisa esta. REVERTIDO y DEPURA son lo unico que se actualiza despues.\nGEN: GEN_VERSIONES")]
    [ClavePrimaria("PK_VERSIONES")]
    [ClaveForanea("FK_VERSIONES_USUARI", "USUARI", "USUARIOS", "NUMERO")]
    [Indice("IDX_VERSIONES_FECHA", "FECHA")]
    [Indice("IDX_VERSIONES_REVIERTE", "REVIERTE")]
    [Indice("IDX_VERSIONES_TIPO", "TIPO,FECHA")]
    [Chequeo("CK_VERSIONES_ACCION", "CHECK (ACCION IN ('APLICA', 'REVIERTE', 'RESTAURA'))")]
    [Chequeo("CK_VERSIONES_ORIGEN", "CHECK (ORIGEN IN ('PANTALLA', 'SELROVIK', 'MCP', 'IMPORTA'))")]
    [SabioPkGenerator("GEN_VERSIONES")]
    public class VersionesModel
    {
        /// <summary>
        /// DES: Identificador de la version. Lo asigna GEN_VERSIONES.
        /// </summary>
        [IsPrimaryKey]
        [Required]
        [Display(Name = "Número")]
        [Column("NUMERO")]
        [Descripcion("DES: Identificador de la version. Lo asigna GEN_VERSIONES.")]
        public int Numero { get; set; }

        /// <summary>
        /// DES: Fecha en que se aplico la accion, la reversion o la restauracion.
        /// </summary>
        [Required]
        [Display(Name = "Fecha")]
        [Column("FECHA")]
        [Descripcion("DES: Fecha en que se aplico la accion, la reversion o la restauracion.")]
        public DateTime Fecha { get; set; }

        /// <summary>
        /// DES: Hora de la version, en el mismo criterio que LOGS.
        /// </summary>
        [MaxLength(16)]
        [Display(Name = "Hora")]
        [Column("HORA")]
        [Descripcion("DES: Hora de la version, en el mismo criterio que LOGS.")]
        public string Hora { get; set; }

        /// <summary>
        /// DES: Persona que confirmo la accion: la que le dijo que si a Selrovik, la del token de MCP o la que corrio la importacion. Nunca Selrovik.
        /// LBL: Usuario
        /// </summary>
        [Required]
        [Display(Name = "Usuario")]
        [Column("USUARI")]
        [Descripcion("DES: Persona que confirmo la accion: la que le dijo que si a Selrovik, la del token de MCP o la que corrio la importacion. Nunca Selrovik.\nLBL: Usuario")]
        [IsForeignKey(Tabla = "USUARIOS", Campo = "NUMERO")]
        public short Usuari { get; set; }

        /// <summary>
        /// DES: PANTALLA si la hizo una persona en una pantalla. SELROVIK si la grabo Selrovik despues del si o desde una tarjeta. MCP si vino por /mcp. IMPORTA si la corrio una definicion de Importaciones.
        /// </summary>
        [Required]
        [MaxLength(10)]
        [Display(Name = "Origen")]
        [Column("ORIGEN")]
        [Descripcion("DES: PANTALLA si la hizo una persona en una pantalla. SELROVIK si la grabo Selrovik despues del si o desde una tarjeta. MCP si vino por /mcp. IMPORTA si la corrio una definicion de Importaciones.")]
        public string Origen { get; set; }

        /// <summary>
        /// DES: Modelo de IA que armo la accion, si fue con Selrovik o por MCP.
        /// </summary>
        [MaxLength(60)]
        [Display(Name = "Modelo")]
        [Column("MODELO")]
        [Descripcion("DES: Modelo de IA que armo la accion, si fue con Selrovik o por MCP.")]
        public string? Modelo { get; set; }

        /// <summary>
        /// DES: De que es la version: PRECIOS, ARTICULOS, CUENTAS, VENDEDORES, B2B_LISTAS, B2B_OFERTAS u otro que sume la API.
        /// </summary>
        [Required]
        [MaxLength(20)]
        [Display(Name = "Tipo")]
        [Column("TIPO")]
        [Descripcion("DES: De que es la version: PRECIOS, ARTICULOS, CUENTAS, VENDEDORES, B2B_LISTAS, B2B_OFERTAS u otro que sume la API.")]
        public string Tipo { get; set; }

        /// <summary>
        /// DES: APLICA cuando se escribio. REVIERTE cuando esta fila deshace otra. RESTAURA cuando vuelve registros al valor que tenian en una version anterior.
        /// </summary>
        [Required]
        [MaxLength(10)]
        [Display(Name = "Accion")]
        [Column("ACCION")]
        [Descripcion("DES: APLICA cuando se escribio. REVIERTE cuando esta fila deshace otra. RESTAURA cuando vuelve registros al valor que tenian en una version anterior.")]
        public string Accion { get; set; }

        /// <summary>
        /// DES: Si esta fila deshace otra o vuelve a una anterior, el NUMERO de esa VERSIONES. Vacio en una accion nueva. No es foreign key para que frmGenerar lo deje nullable.
        /// </summary>
        [Display(Name = "Revierte")]
        [Column("REVIERTE")]
        [Descripcion("DES: Si esta fila deshace otra o vuelve a una anterior, el NUMERO de esa VERSIONES. Vacio en una accion nueva. No es foreign key para que frmGenerar lo deje nullable.")]
        public int? Revierte { get; set; }

        /// <summary>
        /// DES: Si ya se deshizo entera, el NUMERO de la reversion. Se llena cuando no queda nada sin revertir. No es foreign key para que frmGenerar lo deje nullable.
        /// </summary>
        [Display(Name = "Revertido")]
        [Column("REVERTIDO")]
        [Descripcion("DES: Si ya se deshizo entera, el NUMERO de la reversion. Se llena cuando no queda nada sin revertir. No es foreign key para que frmGenerar lo deje nullable.")]
        public int? Revertido { get; set; }

        /// <summary>
        /// DES: Caso de uso de la pantalla o del permiso con que se hizo, USECASE.CODIGO. No es foreign key para que frmGenerar lo deje nullable.
        /// </summary>
        [MaxLength(10)]
        [Display(Name = "Casous")]
        [Column("CASOUS")]
        [Descripcion("DES: Caso de uso de la pantalla o del permiso con que se hizo, USECASE.CODIGO. No es foreign key para que frmGenerar lo deje nullable.")]
        public string? Casous { get; set; }

        /// <summary>
        /// DES: Definicion de IMPORTACIONES usada, si la hubo. No es foreign key para que frmGenerar lo deje nullable.
        /// </summary>
        [Display(Name = "Numimp")]
        [Column("NUMIMP")]
        [Descripcion("DES: Definicion de IMPORTACIONES usada, si la hubo. No es foreign key para que frmGenerar lo deje nullable.")]
        public int? Numimp { get; set; }

        /// <summary>
        /// DES: Titulo corto para el historial: el proveedor de la lista, Baja de 18 articulos, Clientes de Rosario pasan a la lista 4.
        /// </summary>
        [Required]
        [MaxLength(120)]
        [Display(Name = "Titulo")]
        [Column("TITULO")]
        [Descripcion("DES: Titulo corto para el historial: el proveedor de la lista, Baja de 18 articulos, Clientes de Rosario pasan a la lista 4.")]
        public string Titulo { get; set; }

        /// <summary>
        /// DES: Campos que toco, separados por coma, para la grilla del historial sin leer el detalle.
        /// </summary>
        [MaxLength(250)]
        [Display(Name = "Campos")]
        [Column("CAMPOS")]
        [Descripcion("DES: Campos que toco, separados por coma, para la grilla del historial sin leer el detalle.")]
        public string? Campos { get; set; }

        /// <summary>
        /// DES: Nombre del proveedor, para filtrar el historial.
        /// LBL: Proveedor
        /// </summary>
        [MaxLength(40)]
        [Display(Name = "Proveedor")]
        [Column("PROVEED")]
        [Descripcion("DES: Nombre del proveedor, para filtrar el historial.\nLBL: Proveedor")]
        public string Proveed { get; set; }

        /// <summary>
        /// DES: Rubro, RUBROS_ART.NUMERO, para filtrar el historial. No es foreign key para que frmGenerar lo deje nullable.
        /// </summary>
        [Display(Name = "Rubro")]
        [Column("RUBRO")]
        [Descripcion("DES: Rubro, RUBROS_ART.NUMERO, para filtrar el historial. No es foreign key para que frmGenerar lo deje nullable.")]
        public short? Rubro { get; set; }

        /// <summary>
        /// DES: Lo que le pidieron a Selrovik o por MCP. Si salio de Importaciones, el nombre de la definicion.
        /// </summary>
        [MaxLength(10000)]
        [Display(Name = "Pedido")]
        [Column("PEDIDO")]
        [Descripcion("DES: Lo que le pidieron a Selrovik o por MCP. Si salio de Importaciones, el nombre de la definicion.")]
        public string? Pedido { get; set; }

        /// <summary>
        /// DES: Identificador de la charla de Selrovik, para volver al chat.
        /// LBL: Charla
        /// </summary>
        [MaxLength(40)]
        [Display(Name = "Charla")]
        [Column("CHARLA")]
        [Descripcion("DES: Identificador de la charla de Selrovik, para volver al chat.\nLBL: Charla")]
        public string? Charla { get; set; }

        /// <summary>
        /// DES: Identificador de la tarjeta que se aprobo en el chat.
        /// </summary>
        [MaxLength(40)]
        [Display(Name = "Borrador")]
        [Column("BORRADOR")]
        [Descripcion("DES: Identificador de la tarjeta que se aprobo en el chat.")]
        public string? Borrador { get; set; }

        /// <summary>
        /// DES: Cantidad de registros que toco la version.
        /// </summary>
        [Required]
        [Display(Name = "Cantidad")]
        [Column("CANTID")]
        [Descripcion("DES: Cantidad de registros que toco la version.")]
        public int Cantid { get; set; }

        /// <summary>
        /// DES: Fecha en que se borraron el detalle y los archivos por retencion. Vacio mientras esten. Una version depurada se ve pero no se revierte.
        /// LBL: Depurada
        /// </summary>
        [Display(Name = "Depurada")]
        [Column("DEPURA")]
        [Descripcion("DES: Fecha en que se borraron el detalle y los archivos por retencion. Vacio mientras esten. Una version depurada se ve pero no se revierte.\nLBL: Depurada")]
        public DateTime? Depura { get; set; }

    }
}
