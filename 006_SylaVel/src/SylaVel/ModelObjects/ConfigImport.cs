namespace SylaVel.ModelObjects
{
    /// <summary>
    /// Configuracion (JSON CONFIG de ARCHIVOS_TRANSAC) de un archivo de importacion.
    /// </summary>
    public class ConfigImport
    {
        public DatosFTP DatosFtp { get; set; }
    }
}
