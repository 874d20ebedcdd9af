using System.Text.RegularExpressions;

namespace SabioAPI.Services
{
    /// <summary>
    /// Traduce errores de integridad de Firebird a un mensaje claro para el usuario
    /// y para la IA. Una leyenda cruda de banco nunca llega al cliente: ninguna tool
    /// debería delatar los nombres de las tablas.
    /// </summary>
    public static partial class ErrorBaseDatos
    {
        public static string Describir(Exception ex)
        {
            if (ex == null)
            {
                return "no se pudo grabar.";
            }

            // All the patterns below run over the flattened text of the whole exception chain, not
            // only the outer message.
            string texto = Aplanar(ex);

            // Violación de FK: uno de los campos apunta a un registro que no existe.
            Match fkMatch = ForeignKey().Match(texto);
            if (fkMatch.Success)
            {
                string tabla = fkMatch.Groups["tabla"].Value;
                Match clave = Clave().Match(texto);
                if (clave.Success)
                {
                    // Only the first column of the key is captured. The value takes everything up
                    // to the closing parenthesis, for example "'X', NULL, NULL, NULL, NULL, NULL".
                    string valor = clave.Groups["valor"].Value;
                    string campo = clave.Groups["campo"].Value;
                    return $"el campo {campo} apunta a un registro que no existe " +
                           $"(valor {valor}, tabla {tabla}). Elegí uno que exista.";
                }

                return $"hay un dato que apunta a un registro que no existe en {tabla}. " +
                       "Revisá los campos que referencian a otro maestro.";
            }

            // Clave repetida: ya existe un registro con ese valor.
            Match unicaMatch = ClaveUnica().Match(texto);
            if (unicaMatch.Success)
            {
                string tabla = unicaMatch.Groups["tabla"].Value;
                return $"ya existe un registro con esa clave en {tabla}. " +
                       "Probá con otro código o login.";
            }

            if (texto.Contains("string right truncation", StringComparison.OrdinalIgnoreCase) ||
                texto.Contains("string truncation", StringComparison.OrdinalIgnoreCase))
            {
                return "un texto es más largo de lo que permite el campo. Acortalo y volvé " +
                       "a intentar.";
            }

            Match notNull = NoNulo().Match(texto);
            if (notNull.Success)
            {
                return $"falta completar el campo obligatorio {notNull.Groups["campo"].Value}.";
            }

            if (texto.Contains("deadlock", StringComparison.OrdinalIgnoreCase) ||
                texto.Contains("lock conflict", StringComparison.OrdinalIgnoreCase))
            {
                return "el registro está siendo usado por otra sesión. Volvé a intentar en un momento.";
            }

            // No es un error de integridad conocido: se devuelve la causa raíz, sin la
            // capa de SQL.
            return Interna(ex).Message;
        }

        // Un error de Firebird puede venir dentro de dos o tres envolturas
        // (FbException → FbOperationException); se recorre la cadena completa para
        // no perder el motivo real.
        private static string Aplanar(Exception ex)
        {
            var partes = new List<string>();
            for (Exception? actual = ex; actual != null; actual = actual.InnerException)
            {
                partes.Add(actual.Message);
            }

            // For example, an outer "A" wrapping an inner "B" yields "A | B".
            return string.Join(" | ", partes);
        }

        /// <summary>
        /// This returns the innermost exception, or ex itself when nothing is nested. It never
        /// returns null for a non-null input.
        /// </summary>
        private static Exception Interna(Exception ex)
        {
            Exception actual = ex;
            while (actual.InnerException != null)
            {
                actual = actual.InnerException;
            }

            return actual;
        }

        // Mensajes de Firebird, p. ej.:
        // violation of FOREIGN KEY constraint "BJE1654220262974" on table "ARTICULO"
        // Problematic key value is ("CODPRO" = 'X', NULL, NULL, NULL, NULL, NULL)
        [GeneratedRegex("violation of FOREIGN KEY constraint.*?on table \"(?<tabla>[^\"]+)", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
        private static partial Regex ForeignKey();

        [GeneratedRegex("violation of PRIMARY or UNIQUE KEY constraint.*?on table \"(?<tabla>[^\"]+)", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
        private static partial Regex ClaveUnica();

        /// <summary>
        /// This matches only when the first key column is quoted and followed by " = ".
        /// </summary>
        [GeneratedRegex("Problematic key value is \\(\"(?<campo>[^\"]+)\" = (?<valor>[^)]+)\\)", RegexOptions.IgnoreCase)]
        private static partial Regex Clave();

        /// <summary>
        /// The quotes around the column name are optional, and the name stops at a quote or a
        /// comma.
        /// </summary>
        [GeneratedRegex("validation error for column \"?(?<campo>[^\",]+)\"?, value \"\\*\\*\\* null", RegexOptions.IgnoreCase)]
        private static partial Regex NoNulo();
    }
}
