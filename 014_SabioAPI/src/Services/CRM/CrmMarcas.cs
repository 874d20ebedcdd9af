/*
 * String prefixes for CRM texts. Each ends in a space, so text added after it stays separate from
 * the tag.
 */
namespace SabioAPI.Services.CRM
{
    public static class CrmMarcas
    {
        public const string Encuesta = "[Encuesta] ";
        public const string Resumen = "[Resumen] ";
        public const string Transcripcion = "[Audio] ";
    }
}
