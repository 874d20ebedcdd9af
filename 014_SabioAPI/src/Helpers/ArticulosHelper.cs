namespace SabioAPI.Helpers
{
    /// <summary>Reglas sobre códigos de artículos.</summary>
    public static class ArticulosHelper
    {
        /// <summary>
        /// Un valor de atributo tipo código (TIPOCTRL 10/110) sirve como código cuando no está en
        /// blanco, no pasa el largo de un código de artículo (20) y no lleva espacios.
        /// </summary>
        public static bool esCodigoAtributoValido(string codigo) =>
            !string.IsNullOrWhiteSpace(codigo) && codigo.Trim().Length <= 20 && !codigo.Trim().Any(char.IsWhiteSpace);
    }
}
