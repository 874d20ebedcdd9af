using System.Collections.Generic;

namespace QuataTia.DTOs.Exportaciones
{
    /// <summary>
    /// Item liviano para la grilla de consulta de esquemas de exportacion (dbo.ZEXESQ).
    /// </summary>
    public class ExportacionEsquemaDTO
    {
        public int Numero { get; set; }
        public string Nombre { get; set; } = string.Empty;
        /// <summary>
        /// Nullable flags and text here mirror nullable columns. Null means "not set", which is not
        /// the same as false.
        /// </summary>
        public string? Descri { get; set; }
        public bool? Sistema { get; set; }
        public int? Tiprep { get; set; }
        public bool? Combexp { get; set; }
        public bool? Ismodi { get; set; }
        public bool? Conchk { get; set; }
    }

    /// <summary>
    /// Detalle completo de un esquema (cabecera ZEXESQ + entradas + archivos + salidas).
    /// </summary>
    public class ExportacionDetalleDTO
    {
        public int Numero { get; set; }
        /// <summary>Código de la rama del menú de la que cuelga el informe.</summary>
        public string? Rama { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string Descri { get; set; } = string.Empty;
        /// <summary>
        /// This is non-nullable, unlike the other flags, so it is always true or false in the
        /// detail view.
        /// </summary>
        public bool TieneFastre { get; set; }
        public bool? Sistema { get; set; }
        public int? Tiprep { get; set; }
        public string? Parnoc { get; set; }
        public string? Parcon { get; set; }
        public bool? Conchk { get; set; }
        public bool? Ismodi { get; set; }
        public string? Edicam { get; set; }
        public bool? Combexp { get; set; }
        /// <summary>ZEXESQ.CODIFICACION: codificacion sugerida para grabar el archivo.</summary>
        public string? Codificacion { get; set; }
        /// <summary>True si el esquema tiene funciones registradas en ZEXFUN.</summary>
        public bool HayFunciones { get; set; }
        /// <summary>Extra de la pestaña Web (config API).</summary>
        public EsquemaConfigWebDTO? Web { get; set; }
        /// <summary>Botones (PAR) + config API persistidos del esquema.</summary>
        public AccionesEsquemaDTO? Acciones { get; set; }
        public List<FuncionExportacionDTO> Funciones { get; set; } = new();
        public string TextoNoContable { get; set; } = string.Empty;
        public string TextoContable { get; set; } = string.Empty;
        public List<EntradaExportacionDTO> Entradas { get; set; } = new();
        public List<ArchivoExportacionDTO> Archivos { get; set; } = new();

        /// <summary>True si existen entradas precargadas (hay registro en ZEXENT).</summary>
        public bool HayApi { get; set; }
    }

    /// <summary>
    /// Acciones persistidas en la cabecera del esquema: botones (PAR) con sus
    /// instrucciones previas/posteriores y la configuracion de la API.
    /// </summary>
    public class AccionesEsquemaDTO
    {
        /// <summary>
        /// Three parallel button slots, each a label plus main, pre and post statements, all
        /// nullable. Slot numbering is fixed by the property names.
        /// </summary>
        public string? Parbt1 { get; set; }
        public string? Sqlbt1 { get; set; }
        public string? Presql1 { get; set; }
        public string? Possql1 { get; set; }
        public string? Parbt2 { get; set; }
        public string? Sqlbt2 { get; set; }
        public string? Presql2 { get; set; }
        public string? Possql2 { get; set; }
        public string? Parbt3 { get; set; }
        public string? Sqlbt3 { get; set; }
        public string? Presql3 { get; set; }
        public string? Possql3 { get; set; }
        public string? UrlPostLogin { get; set; }
        public string? JsonPostLogin { get; set; }
        public string? JsonModelPost { get; set; }
        public string? UrlPostTable { get; set; }
        /// <summary>
        /// Nullable: null means no page size configured.
        /// </summary>
        public int? RowsPerPage { get; set; }
        public string? Cron { get; set; }
        public string? KeyHeaderToken { get; set; }
    }
}
