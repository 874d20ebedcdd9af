/*
 * Names the three document type codes and maps each one to a display label and to a plural route
 * segment.
 */
namespace QuataTia.DTOs.Docs
{
    public static class DocsTipos
    {
        public const string Novedad = "novedad";
        public const string Guia = "guia";
        public const string Pregunta = "pregunta";

        public static readonly string[] Todos = { Novedad, Guia, Pregunta };

        public static string Nombre(string tipo) => tipo switch
        {
            Novedad => "Novedad",
            Guia => "Guía",
            Pregunta => "Pregunta",
            _ => tipo ?? string.Empty
        };

        /// <summary>
        /// Any other code, null included, falls back to "guias", unlike Nombre, which echoes its
        /// input.
        /// </summary>
        public static string Ruta(string tipo) => tipo switch
        {
            Novedad => "novedades",
            Guia => "guias",
            Pregunta => "preguntas",
            _ => "guias"
        };
    }
}
