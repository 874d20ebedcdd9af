namespace QuataTia.DTOs.Docs
{
    public static class DocsEstados
    {
        public const string Borrador = "borrador";
        public const string Revision = "revision";
        public const string Programada = "programada";
        public const string Publicada = "publicada";
        public const string Archivada = "archivada";

        public static readonly string[] Todos = { Borrador, Revision, Programada, Publicada, Archivada };

        /// <summary>
        /// Unrecognised codes pass through unchanged and null yields an empty string; "revision"
        /// becomes "En revisión".
        /// </summary>
        public static string Nombre(string estado) => estado switch
        {
            Borrador => "Borrador",
            Revision => "En revisión",
            Programada => "Programada",
            Publicada => "Publicada",
            Archivada => "Archivada",
            _ => estado ?? string.Empty
        };
    }
}
