namespace SylaVel.ModelObjects
{
    /// <summary>
    /// Datos del mail de aviso de una importacion: destinatario, titulo, cuerpo y prefijo.
    /// </summary>
    public class DatosMail
    {
        public string Destinatario { get; set; }
        public string Titulo { get; set; }
        public string Cuerpo { get; set; }
        public string Prefijo { get; set; }
    }
}
