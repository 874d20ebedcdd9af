/*
 * Holds one company entry from configuration: its name, database engine and connection fields,
 * console-only visibility, branding, trial end and enabled functions. The Description attributes
 * carry the text shown for each field, and nothing here parses or checks the values.
 */
using System.ComponentModel;

namespace Comunes.Models
{
    /// <summary>
    /// Una empresa de Settings:Empresas: la conexión a su base y las funciones que tiene prendidas.
    /// </summary>
    public class Empresa
    {
        public string Nombre { get; set; } = "";
        [Description("Motor de la base: Firebird o Postgres.")]
        public string Motor { get; set; } = "";
        public string Server { get; set; } = "";
        public string Database { get; set; } = "";
        public string Port { get; set; } = "";
        public string User { get; set; } = "";
        public string Pass { get; set; } = "";
        [Description("La empresa sólo se ve desde la consola.")]
        public bool SoloConsola { get; set; }
        public string ClaveAnthropic { get; set; } = "";
        public string ColorMarca { get; set; } = "";
        [Description("Último día de la prueba gratis (aaaa-mm-dd); vacío: sin fecha de corte.")]
        public string PruebaHasta { get; set; } = "";
        /// <summary>
        /// Starts as an empty FuncionesEmpresa, so an entry without Funciones has every function
        /// off.
        /// </summary>
        public FuncionesEmpresa Funciones { get; set; } = new FuncionesEmpresa();
    }
}
