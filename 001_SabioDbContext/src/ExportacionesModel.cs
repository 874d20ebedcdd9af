using System.ComponentModel.DataAnnotations;
using System.ComponentModel.DataAnnotations.Schema;
using Comunes.Models;
using System.Text.Json.Serialization;

namespace SabioDbContext;

/// <summary>
/// Definicion de exportaciones a distintos formatos y con variaciones.
/// Es la cabecera.
/// </summary>
[Table("EXPORTACIONES")]
[Descripcion("Es la cabecera de la definicion de exportaciones del sistema. Potente modulo para diseñar exportaciones de datos recurrentes.")]
[ClavePrimaria("PK_EXPORTACIONES")]
public class ExportacionesModel
{

    // GENERANDO: Los atributos para trazar la definicion del campo y su comportamiento:
    // IsPrimary       : Clave primaria
    // IsForeign       : Clave foranea
    // IsNullable      : Acepta NULL
    // IsUnique        : Valor unico (CONSTRAINT UNIQUE    --- Unico dentro de la tabla generalmente)
    // IsIdentity      : Auto incremental

    // ***************************************************************************
    // CAMPOS / PROPIEDADES
    // ***************************************************************************

    /// <Summary>
    /// NUMERO INT NOT NULL
    /// Numero de exportacion, Clave Primaria.
    /// </Summary>
    [IsPrimaryKey]
    [Required]
    [Display(Name = "Número")]
    [Column("NUMERO")]
    public int Numero { get; set; }

    /// <Summary>
    /// NOMBRE VARCHAR(50) NOT NULL
    /// Nombre, primer campo de la definicion de la exportacion
    /// </Summary>
    [Required]
    [MaxLength(50)]
    [Display(Name = "Nombre")]
    [Column("NOMBRE")]
    public string? Nombre { get; set; }

    /// <Summary>
    /// DESCRI VARCHAR(50) NOT NULL
    /// Nombre o Descripcion para identificar mejor la exportacion
    /// </Summary>
    [Required]
    [MaxLength(50)]
    [Display(Name = "Descripción")]
    [Column("DESCRI")]
    public string? Descri { get; set; }

    /// <Summary>
    /// FASTRE VARCHAR(8192)
    /// Es el string completo del SELECT para generar la exportacion
    /// </Summary>
    [MaxLength(2147483647)]
    [Display(Name = "Fastre")]
    [Column("FASTRE")]
    public string? Fastre { get; set; }

    /// <Summary>
    /// SISTEMA SMALLINT
    /// Bool Si/No :  Exportacion de sistema. NO es modificable por el usuario.
    /// </Summary>
    [Display(Name = "Es Interno")]
    [Column("SISTEMA")]
    [Descripcion("TIP:Boolean\nLBL:Es Interno")]
    public bool? Sistema { get; set; }

    /// <Summary>
    /// TIPREP INTEGER
    /// Es el tipo de export.
    /// 0: Excel, 1: CSV, 2: Texto (costumbrista), 4: VB (Objeto, update directo a la base de datos), 5: XML, 6: JSON
    /// Por defecto es 0: Excel.
    /// </Summary>
    [Display(Name = "Tipo")]
    [Column("TIPREP")]
    [Descripcion("LBL:Tipo")]
    public int? Tiprep { get; set; }

    /// <Summary>
    /// PARNOC VARCHAR(8192)
    /// Código VB.NET para procesar registros con flag NO CONTABILIZABLE.
    /// Recibe: Query (String), RutaSalida (String), EditarDatos (Bln?), conCheques (Bln?), Codificacion (String?), Usuario (String?)
    /// GEN: GEN_PARNOC (opcional, mantenimiento en construccion)
    /// </Summary>
    [MaxLength(8192)]
    [Display(Name = "Genera No Contable")]
    [Column("PARNOC")]
    [Descripcion("LBL:Genera No Contable")]
    public string? Parnoc { get; set; }

    /// <Summary>
    /// PARCON VARCHAR(8192)
    /// Código VB.NET para procesar registros con flag CONTABILIZABLE.
    /// Recibe: Query (String), RutaSalida (String), EditarDatos (Bln?), conCheques (Bln?), Codificacion (String?), Usuario (String?)
    /// GEN: GEN_PARCON (opcional, mantenimiento en construccion)
    /// </Summary>
    [MaxLength(8192)]
    [Display(Name = "Genera Contable")]
    [Column("PARCON")]
    [Descripcion("LBL:Genera Contable")]
    public string? Parcon { get; set; }

    /// <Summary>
    /// CONCHK BLN { true: Considerar los parametros de Checks al Exportar }
    /// Cuando true se consideran los parametros que se le envian desde los checks del dataform 
    /// </Summary>
    [Display(Name = "Muestra Checks.")]
    [Column("CONCHK")]
    [Descripcion("TIP:Boolean\nLBL:Muestra Checks.")]
    public bool? Conchk { get; set; }

    /// <Summary>
    /// SQLBT1 VARCHAR(8192)
    /// Accion 1, genera una columna fija en la grilla de elementos de la exportacion
    /// Permite definir la accion a realizar en la tabla EXPORTBTABLE al eligir una opcion (fila).
    /// Permite operar sobre la linea de la tabla EXPORTBTABLE que esta en foco/activa
    /// Utiliza una consola de SQL en el configurador de exportaciones para generar una accion al eligir una opcion (fila)
    /// </Summary>
    [MaxLength(8192)]
    [Display(Name = "Accion 1")]
    [Column("SQLBT1")]
    [Descripcion("LBL:Accion 1")]
    public string? Sqlbt1 { get; set; }

    /// <Summary>
    /// SQLBT2 VARCHAR(8192)
    /// Accion 2, genera una columna fija en la grilla de elementos de la exportacion
    /// Permite definir la accion a realizar en la tabla EXPORTBTABLE al eligir una opcion (fila).
    /// Permite operar sobre la linea de la tabla EXPORTBTABLE que esta en foco/activa
    /// Utiliza una consola de SQL en el configurador de exportaciones para generar una accion al eligir una opcion (fila)
    /// </Summary>
    [MaxLength(8192)]
    [Display(Name = "Accion 2")]
    [Column("SQLBT2")]
    [Descripcion("LBL:Accion 2")]
    public string? Sqlbt2 { get; set; }

    /// <Summary>
    /// SQLBT3 VARCHAR(8192)
    /// Accion 3, genera una columna fija en la grilla de elementos de la exportacion
    /// Permite definir la accion a realizar en la tabla EXPORTBTABLE al eligir una opcion (fila).
    /// Permite operar sobre la linea de la tabla EXPORTBTABLE que esta en foco/activa
    /// Utiliza una consola de SQL en el configurador de exportaciones para generar una accion al eligir una opcion (fila)
    /// </Summary>
    [MaxLength(8192)]
    [Display(Name = "Accion 3")]
    [Column("SQLBT3")]
    [Descripcion("LBL:Accion 3")]
    public string? Sqlbt3 { get; set; }

    /// <Summary>
    /// PARBT1 VARCHAR(1024)
    /// Parametros para Accion 1, los parametros que se le pasaran a la accion
    /// SQL para realizar la *Accion 1* (SQLBT1), Default SQLBT1
    /// </Summary>
    [MaxLength(1024)]
    [Display(Name = "Parametros 1")]
    [Column("PARBT1")]
    [Descripcion("LBL:Parametros 1")]
    public string? Parbt1 { get; set; }

    /// <Summary>
    /// PARBT2 VARCHAR(1024)
    /// Parametros para Accion 2, los parametros que se le pasaran a la accion
    /// SQL para realizar la *Accion 2* (SQLBT2), Default SQLBT2
    /// </Summary>
    [MaxLength(1024)]
    [Display(Name = "Parametros 2")]
    [Column("PARBT2")]
    [Descripcion("LBL:Parametros 2")]
    public string? Parbt2 { get; set; }

    /// <Summary>
    /// PARBT3 VARCHAR(1024)
    /// Parametros para Accion 3, los parametros que se le pasaran a la accion
    /// SQL para realizar la *Accion 3* (SQLBT3), Default SQLBT3
    /// </Summary>
    [MaxLength(1024)]
    [Display(Name = "Parametros 3")]
    [Column("PARBT3")]
    [Descripcion("LBL:Parametros 3")]
    public string? Parbt3 { get; set; }

    /// <Summary>
    /// ISMODI CHAR(1)  { se puede editar (S/N) }
    /// Es modificable en EXPORTBTABLE (Campos editables)
    /// Por defecto no es editable
    /// </Summary>
    [Display(Name = "Editable")]
    [Column("ISMODI")]
    [Descripcion("TIP:Boolean\nLBL:Editable")]
    public bool? Ismodi { get; set; }

    /// <Summary>
    /// EDICAM VARCHAR(200)
    /// Nombres de campos que se pueden editar (separados por coma), luego de
    /// exportar permitira editar en los campos indicados
    /// GEN: GEN_EDICAM
    /// </Summary>
    [MaxLength(200)]
    [Display(Name = "Campos Editables")]
    [Column("EDICAM")]
    [Descripcion("LBL:Campos Editables")]
    public string? Edicam { get; set; }

    /// <Summary>
    /// URL_POST_LOGIN VARCHAR(500) (URL DE POST)
    /// Ruta o url a la que se le enviara un POST para realizar el login en la aplicacion correspondiente para luego ir a la url (URL_POST_TABLE)
    /// </Summary>
    [MaxLength(500)]
    [Display(Name = "Url_Post_Login")]
    [Column("URL_POST_LOGIN")]
    public string? Url_Post_Login { get; set; }

    /// <Summary>
    ///  DES:Se utiliza en forma conjunta con URL_POST_LOGIN
    /// </Summary>
    [MaxLength(1024)]
    [Display(Name = "Json_Post_Login")]
    [Column("JSON_POST_LOGIN")]
    public string? Json_Post_Login { get; set; }

    /// <Summary>
    ///  DES:Se utiliza en forma conjunta con URL_POST
    /// </Summary>
    [MaxLength(1024)]
    [Display(Name = "Json_Model_Post")]
    [Column("JSON_MODEL_POST")]
    public string? Json_Model_Post { get; set; }

    /// <Summary>
    /// URL_POST_TABLE VARCHAR(500) (URL DE POST, luego del LOGIN, genera el envio de los registros con una POST)
    /// Se utiliza en forma conjunta con URL_POST_LOGIN
    /// </Summary>
    [MaxLength(500)]
    [Display(Name = "Url_Post_Table")]
    [Column("URL_POST_TABLE")]
    public string? Url_Post_Table { get; set; }

    /// <Summary>
    /// ROWS_PER_PAGE INTEGER NOT NULL
    /// Default = 100;        /// Cantidad de filas por paginacion en la previsualizacion del reporte en Grid
    /// </Summary>
    [Display(Name = "Rows_Per_Page")]
    [Column("ROWS_PER_PAGE")]
    public int? Rows_Per_Page { get; set; }

    /// <Summary>
    /// CRON VARCHAR(50)
    /// DEFAULT NULL; --- SE OBTIENE CON GEN_SISEXP.CRON     
    /// </Summary>
    [MaxLength(50)]
    [Display(Name = "Cron")]
    [Column("CRON")]
    public string? Cron { get; set; }

    /// <Summary>
    /// Nullable { La clave para el header token, utilizado en la generacion de las POST }
    /// </Summary>
    [MaxLength(100)]
    [Display(Name = "Key_Header_Token")]
    [Column("KEY_HEADER_TOKEN")]
    public string? Key_Header_Token { get; set; }

    /// <Summary>
    /// Nullable True/False, ( Combina todas las exportaciones en un mismo archivo )
    /// Utilizado en los formatos TXT, REM (Texto) y CSV
    /// </Summary>
    [Display(Name = "Combina Exportaciones")]
    [Column("COMBEXP")]
    [Descripcion("TIP:Boolean\nLBL:Combina Exportaciones")]
    public bool? Combexp { get; set; }

    /// <Summary>
    /// Nullable CODIFI VARCHAR(20),
    /// Codificación con la que se escriben los archivos de texto (formatos TXT/REM y CSV).
    /// Vacío: ASCII en TXT y UTF-8 en CSV. Tokens aceptados: ANSI, ASCII, WIN1252 → Windows-1252;
    /// ISO-8859-1 y LATIN1, UNICODE u UTF-8 → UTF-8. Cualquier otro valor se toma como
    /// nombre de codificación de .NET (Encoding.GetEncoding(nombre)).
    /// El Excel y los demás formatos no consideran esta propiedad.
    /// </Summary>
    [MaxLength(20)]
    [Display(Name = "Codificación")]
    [Column("CODIFI")]
    [Descripcion("LBL:Codificación\nDES:Con qué codificación se escriben los archivos de texto: la que pida el organismo. Vacío: ASCII en TXT y UTF-8 en CSV.")]
    public string? Codifi { get; set; }

    /// <Summary>
    /// Nullable VARCHAR(8192)
    /// Código SQL para ejecutar ANTES de exportar (preparación)
    /// Se ejecuta en orden: ACCIÓN FINAL → ACCIÓN PREVIA → EXPORTACIÓN
    /// </Summary>
    [MaxLength(2147483647)]
    [Display(Name = "Acción previa 1")]
    [Column("PRESQL1")]
    [Descripcion("LBL:Acción previa 1")]
    public string? Presql1 { get; set; }

    /// <Summary>
    /// Nullable VARCHAR(8192)
    /// Código SQL para ejecutar ANTES de exportar (preparación)
    /// Se ejecuta en orden: ACCIÓN FINAL → ACCIÓN PREVIA → EXPORTACIÓN
    /// </Summary>
    [MaxLength(2147483647)]
    [Display(Name = "Acción previa 2")]
    [Column("PRESQL2")]
    [Descripcion("LBL:Acción previa 2")]
    public string? Presql2 { get; set; }

    /// <Summary>
    /// Nullable VARCHAR(8192)
    /// Código SQL para ejecutar ANTES de exportar (preparación)
    /// Se ejecuta en orden: ACCIÓN FINAL → ACCIÓN PREVIA → EXPORTACIÓN
    /// </Summary>
    [MaxLength(2147483647)]
    [Display(Name = "Acción previa 3")]
    [Column("PRESQL3")]
    [Descripcion("LBL:Acción previa 3")]
    public string? Presql3 { get; set; }

    /// <Summary>
    /// Nullable VARCHAR(8192)
    /// Código SQL para ejecutar DESPUÉS de exportar (limpieza/marcado)
    /// Se ejecuta en orden: ACCIÓN FINAL → ACCIÓN PREVIA → EXPORTACIÓN
    /// </Summary>
    [MaxLength(2147483647)]
    [Display(Name = "Acción final 1")]
    [Column("POSSQL1")]
    [Descripcion("LBL:Acción final 1")]
    public string? Possql1 { get; set; }

    /// <Summary>
    /// Nullable VARCHAR(8192)
    /// Código SQL para ejecutar DESPUÉS de exportar (limpieza/marcado)
    /// Se ejecuta en orden: ACCIÓN FINAL → ACCIÓN PREVIA → EXPORTACIÓN
    /// </Summary>
    [MaxLength(2147483647)]
    [Display(Name = "Acción final 2")]
    [Column("POSSQL2")]
    [Descripcion("LBL:Acción final 2")]
    public string? Possql2 { get; set; }

    /// <Summary>
    /// Nullable VARCHAR(8192)
    /// Código SQL para ejecutar DESPUÉS de exportar (limpieza/marcado)
    /// Se ejecuta en orden: ACCIÓN FINAL → ACCIÓN PREVIA → EXPORTACIÓN
    /// </Summary>
    [MaxLength(2147483647)]
    [Display(Name = "Acción final 3")]
    [Column("POSSQL3")]
    [Descripcion("LBL:Acción final 3")]
    public string? Possql3 { get; set; }

    /// <Summary>
    /// Nullable VARCHAR(8192)
    /// Json con los datos de QuestPDF (datos de cabecera de la Exportacion en PDF)
    /// </Summary>
    [MaxLength(2147483647)]
    [Display(Name = "Questpdf")]
    [Column("QUESTPDF")]
    public string? Questpdf { get; set; }

    /// <Summary>
    /// Nullable JSON con la configuración que pide la web completa (la edita el
    /// usuario desde el ERP). El escritorio NO lo lee: su código trata
    /// a FASTRE como el texto del SELECT y no entiende lo que contenga acá.
    /// Si se agregó un campo que el escritorio no entiende: un campo con columna NO puede quedar
    /// en lo que él lee/escribe (FASTRE / SQLBT / EXP_CAMPOS / EXP_PARAM: lo pisa al guardar); va acá.
    /// </Summary>
    [MaxLength(2147483647)]
    [Display(Name = "Configuración web")]
    [Column("CONFIGWEB")]
    [Descripcion("LBL:Configuración web\nDES:Lo que sólo usa el ERP web. JSON; el escritorio no lo lee.")]
    public string? Configweb { get; set; }
}
