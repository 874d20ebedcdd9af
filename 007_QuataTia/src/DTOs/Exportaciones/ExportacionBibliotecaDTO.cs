using System.Collections.Generic;

namespace QuataTia.DTOs.Exportaciones
{
    /// <summary>
    /// Item de la biblioteca de informes (dbo.ZEXESQ).
    /// </summary>
    public class ExportacionBibliotecaDTO
    {
        public int Numero { get; set; }
        public string Nombre { get; set; } = string.Empty;
        public string? Descri { get; set; }
        public bool Sistema { get; set; }
        public bool TieneFastre { get; set; }
        /// <summary>
        /// A count of files. Salidas below is a list of numbers, not a count.
        /// </summary>
        public int Archivos { get; set; }
        public int FiltrosParaConvertir { get; set; }
        public bool ConCheck { get; set; }
        public bool Editable { get; set; }
        public bool ConFunciones { get; set; }
        public bool ConComprobantes { get; set; }
        public bool ConApi { get; set; }
        public bool ConCrud { get; set; }
        /// <summary>Salidas del esquema.</summary>
        public List<int> Salidas { get; set; } = new();
        /// <summary>Filtros del esquema.</summary>
        public List<string> Filtros { get; set; } = new();
        /// <summary>Ubicaciones del esquema dentro del árbol de masterpage (tabla `menu`).</summary>
        public List<UbicacionInformeDTO> Menu { get; set; } = new();
    }

    /// <summary>
    /// Sql defaults to empty, so an omitted body arrives as "" rather than null.
    /// </summary>
    public class CompilarSentenciaRequestDTO
    {
        public string Sql { get; set; } = string.Empty;
    }

    public class RamaMenuDTO
    {
        /// <summary>Código de la rama (ej "01", "05:03:06").</summary>
        public string Codigo { get; set; } = string.Empty;
        /// <summary>Etiqueta visible (menu_description, el label que ve el operador).</summary>
        public string Etiqueta { get; set; } = string.Empty;
    }

    public class ColgarInformeRequestDTO
    {
        /// <summary>Rama padre destino (ej: "01" o "05:03:06").</summary>
        public string Rama { get; set; } = string.Empty;
        /// <summary>Etiqueta visible del informe en el menú.</summary>
        public string Etiqueta { get; set; } = string.Empty;
    }
}
