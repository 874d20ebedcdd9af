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
        public string TopSecret { get; set; }
        /// <summary>Campos de la tarea de importacion de un proveedor (lo que leen los metodos de ImportBW); "0" en Subrub, TipMov y Ubicac toma el valor de CONFIG.</summary>
        public string XmlRoot { get; set; }
        public string Subrub { get; set; }
        public string TipMov { get; set; }
        public string Ubicac { get; set; }
        public short Respon { get; set; }
        public int CtaCte { get; set; }
        public short Estado { get; set; }
        public short ForPag { get; set; }
        public short Moneda { get; set; }
        public short CenCos { get; set; }
        public string ComproCredito { get; set; }
        public short Consignados { get; set; }
        public short TpConsi { get; set; }
        public short TpNoCon { get; set; }
        public short NoCon { get; set; }
        public short Presen { get; set; }
        public short Perfil { get; set; }
        public short MueStk { get; set; }
        public short Catego { get; set; }
        public short LineasReservadas { get; set; }
    }
}
