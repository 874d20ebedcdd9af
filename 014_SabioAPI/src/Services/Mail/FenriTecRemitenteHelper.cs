using System.Linq;
using SabioDbContext;

namespace SabioAPI.Services.Mail
{
    /// <summary>
    /// Resuelve el destino de respuestas y el nombre que se muestra en el inbox
    /// a partir de la fila de parámetros SMTP.
    /// </summary>
    public static class FenriTecRemitenteHelper
    {
        public const string FromNamePorDefecto = "MelvaZa";

        /// <summary>
        /// El destino de las respuestas sale de la fila SMTP: primero Memo2 y,
        /// si no trae una casilla, Texto1.
        /// </summary>
        public static string? ResolverReplyTo(ParametrosModel? smtp)
        {
            if (smtp == null)
            {
                return null;
            }

            // Memo2 takes precedence over Texto1. A value is accepted only if it contains '@', and
            // it is trimmed but not otherwise validated.
            if (!string.IsNullOrWhiteSpace(smtp.Memo2) && smtp.Memo2.Contains('@'))
            {
                return smtp.Memo2.Trim();
            }

            if (!string.IsNullOrWhiteSpace(smtp.Texto1) && smtp.Texto1.Contains('@'))
            {
                return smtp.Texto1.Trim();
            }

            //  Ni Memo2 ni Texto1 traen una casilla: no se inventa un destino.
            return null;
        }

        /// <summary>
        /// La descripción de la fila SMTP se muestra en el inbox como nombre del
        /// remitente; si falta, se usa el nombre por defecto.
        /// </summary>
        public static string ResolverFromName(ParametrosModel? smtp)
        {
            // A blank Descri, or a null row, gives FromNamePorDefecto, so the result is never
            // empty.
            if (!string.IsNullOrWhiteSpace(smtp?.Descri))
            {
                return smtp.Descri.Trim();
            }

            return FromNamePorDefecto;
        }
    }
}
