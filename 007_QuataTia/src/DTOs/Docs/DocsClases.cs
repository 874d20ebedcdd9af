/*
 * Defines the lowercase document class codes, an array of all four, and a lookup from code to
 * display label.
 */
namespace QuataTia.DTOs.Docs
{
    public static class DocsClases
    {
        public const string Nueva = "nueva";
        public const string Mejora = "mejora";
        public const string Correccion = "correccion";
        public const string Noticia = "noticia";

        public static readonly string[] Todas = { Nueva, Mejora, Correccion, Noticia };

        /// <summary>
        /// Unknown codes come back unchanged and null yields an empty string; "correccion" yields
        /// "Corrección".
        /// </summary>
        public static string Nombre(string clase) => clase switch
        {
            Nueva => "Nueva",
            Mejora => "Mejora",
            Correccion => "Corrección",
            Noticia => "Noticia",
            _ => clase ?? string.Empty
        };
    }
}
