/*
 * Carries a paged, searchable query with optional account and Cuit filters and a list of field
 * filters. It also parses the legacy single-string filter into a field and a value.
 */
namespace QuataTia.DTOs.OBJ
{
    public class OBJConsultaRequestDTO
    {
        public int? Page { get; set; }
        public int? PageSize { get; set; }
        public string? Search { get; set; }
        public int? NroCuenta { get; set; }
        public string? Cuit { get; set; }

        // Forma legacy ("{campo}={valor}" o "{campo}:{valor}") conservada para compatibilidad de
        // requests de entrada ya en curso. Queda en desuso en favor de Filtros.
        public string? FiltroCampo { get; set; }
        /// <summary>
        /// Starts as an empty list, so it stays non-null unless a caller assigns null.
        /// </summary>
        public List<OBJFiltroCampoDTO> Filtros { get; set; } = new();

        /// <summary>
        /// Splits at whichever of '=' or ':' comes first. For example, " fecha = 2:30 " trims to
        /// "fecha = 2:30" and splits at '=' (index 6), giving campo "fecha" and valor "2:30".
        /// </summary>
        public static bool TryParseFiltroCampo(string? filtroCampo, out string campo, out string valor)
        {
            // Both out values stay empty on every early false return.
            campo = string.Empty;
            valor = string.Empty;

            if (string.IsNullOrWhiteSpace(filtroCampo))
                return false;

            string normalized = filtroCampo.Trim();
            int separatorEqual = normalized.IndexOf('=');
            int separatorColon = normalized.IndexOf(':');
            int separatorIndex = separatorEqual >= 0 && separatorColon >= 0
                ? Math.Min(separatorEqual, separatorColon)
                : separatorEqual >= 0
                    ? separatorEqual
                    : separatorColon;

            // Rejects input with no separator (-1), with the separator first (empty field), or
            // with it last (empty value), as in "a =".
            if (separatorIndex <= 0 || separatorIndex >= normalized.Length - 1)
                return false;

            campo = normalized[..separatorIndex].Trim();
            valor = normalized[(separatorIndex + 1)..].Trim();
            return campo.Length > 0 && valor.Length > 0;
        }
    }
}
