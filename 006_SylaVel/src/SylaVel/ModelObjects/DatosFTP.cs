namespace SylaVel.ModelObjects
{
    /// <summary>
    /// Datos del FTP de un archivo de transacciones (dentro del JSON CONFIG de ARCHIVOS_TRANSAC):
    /// la URL de trabajo, la URL inicial y la carpeta.
    /// </summary>
    public class DatosFTP
    {
        public string Url { get; set; }
        public string UrlInicial { get; set; }
        public string Path { get; set; }
    }
}
