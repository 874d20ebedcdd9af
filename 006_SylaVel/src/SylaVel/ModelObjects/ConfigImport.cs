namespace SylaVel.ModelObjects
{
    /// <summary>
    /// Configuracion (JSON CONFIG de ARCHIVOS_TRANSAC) de un archivo de importacion.
    /// </summary>
    public class ConfigImport
    {
        public DatosFTP DatosFtp { get; set; }
        /// <summary>Direccion base del servicio externo de pedidos (se le agregan "token" y las rutas de la API).</summary>
        public string UrlService { get; set; }
        /// <summary>Cuerpo JSON con las credenciales que se envian al pedir el token.</summary>
        public string Usuario { get; set; }
        public string Compro { get; set; }
        public short Boca { get; set; }
        public short LisPre { get; set; }
        public short Deposi { get; set; }
        /// <summary>1 = deja registro de depuracion.</summary>
        public int Debug { get; set; }
    }
}
