namespace SylaVel.ModelObjects
{
    /// <summary>
    /// Configuracion (JSON CONFIG de ARCHIVOS_TRANSAC) de un archivo de exportacion.
    /// </summary>
    public class ConfigExport
    {
        public DatosFTP DatosFtp { get; set; }
    }
}
