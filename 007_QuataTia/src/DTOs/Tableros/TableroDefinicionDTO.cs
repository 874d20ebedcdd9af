using System;
using System.Collections.Generic;

namespace QuataTia.DTOs.Tableros
{
    /// <summary>Un tablero completo: la definición de todas sus páginas.</summary>
    public class TableroDefinicionDTO
    {
        public string Codigo { get; set; } = string.Empty;
        /// <summary>
        /// Read together with Codigo, which begins with TableroReglas.PrefijoCodigo.
        /// </summary>
        public string Rama { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string Descripcion { get; set; }
        public string Icono { get; set; }
        /// <summary>
        /// Defaults to "ambos", both desktop and phone.
        /// </summary>
        public string Dispositivos { get; set; } = "ambos";
        public bool Inicio { get; set; }
        public int OrdenInicio { get; set; }
        public bool Menu { get; set; } = true;
        public TableroAspectoDTO Aspecto { get; set; }
        /// <summary>Cuántas veces se guardó el tablero, para no pisar a nadie.</summary>
        public int Version { get; set; }
        public DateTime? Modificado { get; set; }
        public string ModificadoPor { get; set; }
        /// <summary>Cuándo se pasó el borrador a publicado por última vez; null si nunca se publicó.</summary>
        public DateTime? Publicado { get; set; }
        public string PublicadoPor { get; set; }
        /// <summary>El Dashboard del que se importó; null si es un tablero de cero.</summary>
        public int? OrigenDashboard { get; set; }
        public List<TableroPaginaDTO> Paginas { get; set; } = new List<TableroPaginaDTO>();

        /// <summary>El aspecto con el que se ve una página: el propio si lo tuvo, si no el del tablero.</summary>
        public TableroAspectoDTO AspectoDe(TableroPaginaDTO pagina) => pagina?.Aspecto ?? Aspecto;
    }

    /// <summary>Cómo se ve un tablero o una página.</summary>
    public class TableroAspectoDTO
    {
        public string Paleta { get; set; }
        /// <summary>
        /// Explicit colors; Paleta names one of the palettes in TableroColores.Paleta.
        /// </summary>
        public List<string> Colores { get; set; } = new List<string>();
        /// <summary>El color a partir del cual se arma la paleta, si se arma a partir de uno.</summary>
        public string Acento { get; set; }
        public string Tarjetas { get; set; }
        public string Fondo { get; set; }
        public bool Variado { get; set; }
    }

    /// <summary>Una página del tablero: su consulta, sus campos, medidas y visuales, en escritorio y teléfono.</summary>
    public class TableroPaginaDTO
    {
        public string Id { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public TableroConsultaDTO Consulta { get; set; } = new TableroConsultaDTO();
        public List<TableroCampoDTO> Campos { get; set; } = new List<TableroCampoDTO>();
        public List<TableroMedidaDTO> Medidas { get; set; } = new List<TableroMedidaDTO>();
        public List<TableroVisualDTO> Visuales { get; set; } = new List<TableroVisualDTO>();
        public List<TableroCeldaDTO> Escritorio { get; set; } = new List<TableroCeldaDTO>();
        /// <summary>Qué visuales van en el teléfono, en orden.</summary>
        public List<string> Telefono { get; set; } = new List<string>();
        /// <summary>
        /// When false, the phone order can be derived from the desktop layout instead of Telefono.
        /// </summary>
        public bool TelefonoManual { get; set; }
        /// <summary>Si está, manda sobre el del tablero para esta hoja nada más.</summary>
        public TableroAspectoDTO Aspecto { get; set; }
    }

    /// <summary>De dónde salen los datos de una página y con cuánto se actualizan.</summary>
    public class TableroConsultaDTO
    {
        public string Sql { get; set; }
        public string Pagina { get; set; }
        public string Cubo { get; set; }
        /// <summary>
        /// By default the query covers the thirteen months before today.
        /// </summary>
        public int MesesAtras { get; set; } = 13;
        /// <summary>
        /// Should be one of TableroReglas.MinutosOfrecidos and no lower than MinutosMinimos.
        /// </summary>
        public int CadaMinutos { get; set; } = 30;
        /// <summary>Horas con minutos incluidos, como "08:15".</summary>
        public List<string> Horas { get; set; } = new List<string>();
        public int HoraDesde { get; set; }
        /// <summary>
        /// Window in whole hours, 0 to 24; the default covers the whole day.
        /// </summary>
        public int HoraHasta { get; set; } = 24;
        /// <summary>
        /// One letter per weekday, Monday to Sunday; leaving a letter out skips that day.
        /// </summary>
        public string Dias { get; set; } = "LMXJVSD";
    }

    /// <summary>Un campo de la base que la página puede usar, con cómo se agrupa y cómo se muestra.</summary>
    public class TableroCampoDTO
    {
        public string Nombre { get; set; } = string.Empty;
        public string Etiqueta { get; set; }
        public string Agregado { get; set; }
        public string Formato { get; set; }
        /// <summary>
        /// Defaults to "dimension" unless set to something else.
        /// </summary>
        public string Rol { get; set; } = "dimension";
        public string Seguridad { get; set; }
        public bool Oculto { get; set; }
        public string Tipo { get; set; }
    }

    /// <summary>Una medida calculada de la página, con su fórmula.</summary>
    public class TableroMedidaDTO
    {
        public string Id { get; set; } = string.Empty;
        public string Nombre { get; set; } = string.Empty;
        public string Formula { get; set; } = string.Empty;
        public string Formato { get; set; }
    }
}
