namespace SylaVel.ModelObjects
{
    /// <summary>
    /// Configuracion (JSON CONFIG de ARCHIVOS_TRANSAC) de un archivo de exportacion.
    /// </summary>
    public class ConfigExport
    {
        public DatosFTP DatosFtp { get; set; }

        /// <summary>1: the tasks that read this configuration log each step.</summary>
        public int Debug { get; set; }
    }
}
