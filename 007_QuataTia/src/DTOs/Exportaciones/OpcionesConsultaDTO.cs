using System.Collections.Generic;

namespace QuataTia.DTOs.Exportaciones
{
    /// <summary>
    /// Request: ejecuta una query y devuelve las opciones
    /// para armar un combo / lookup en un formulario dinamico.
    /// </summary>
    public class OpcionesConsultaRequestDTO
    {
        /// <summary>Instruccion SQL (SELECT) que devuelve pares Key + Label.</summary>
        public string? Sql { get; set; }
        /// <summary>
        /// Numero del parametro asociado a esta consulta. Si el objeto trae su propio Sql
        /// (query por entrada) y viene Numero &gt; 0, el parametro se busca por Numero.
        /// Si no viene, cae al esquema tradicional (Numexp=NumeroEsquema AND Key).
        /// </summary>
        public int Numero { get; set; }
        /// <summary>Key del parametro con combo dinamico (fallback si no viene Numero).</summary>
        public string? Key { get; set; }
        /// <summary>Filtros en curso del formulario (nombre -> valor). Se inyectan como parametros seguros.</summary>
        public Dictionary<string, object?> Filtros { get; set; } = new();
    }

    /// <summary>Request: trae textos/leyendas de una tabla generica (campfo/tablafo) para un conjunto de claves.</summary>
    public class OpcionesTextosRequestDTO
    {
        public string? Campfo { get; set; }
        public string Tablafo { get; set; } = string.Empty;
        /// <summary>
        /// Defaults to an empty list, so a request with no keys deserializes without null checks.
        /// </summary>
        public List<string> Claves { get; set; } = new();
    }
}
