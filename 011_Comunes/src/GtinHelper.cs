using System.Linq;

namespace Comunes
{
    /// <summary>
    /// Códigos de barras GTIN-8/12/13/14: validación del dígito verificador, raíz y formato de 14 dígitos.
    /// </summary>
    public static class GtinHelper
    {
        private static readonly int[] Largos = { 8, 12, 13, 14 };

        /// <summary>Sólo dígitos, con largo GTIN y dígito verificador correcto.</summary>
        public static bool EsGtinConValidoNumerico(string codigo)
        {
            if (string.IsNullOrEmpty(codigo) || !codigo.All(char.IsDigit) || !Largos.Contains(codigo.Length))
                return false;
            int suma = 0;
            // Desde el penúltimo dígito hacia la izquierda, pesos 3,1,3,1...
            for (int i = codigo.Length - 2, peso = 3; i >= 0; i--, peso = 4 - peso)
                suma += (codigo[i] - '0') * peso;
            return (10 - suma % 10) % 10 == codigo[^1] - '0';
        }

        /// <summary>Como <see cref="EsGtinConValidoNumerico"/>, ignorando espacios y guiones.</summary>
        public static bool EsGtinConValido(string codigo) =>
            codigo != null && EsGtinConValidoNumerico(new string(codigo.Where(c => c != ' ' && c != '-').ToArray()));

        /// <summary>
        /// La raíz del código: sin ceros a la izquierda ni dígito verificador, de modo que el mismo
        /// artículo en GTIN-8/12/13/14 la contiene. Un código que no es GTIN válido queda recortado.
        /// </summary>
        public static string ObtenerRaiz(string codigo)
        {
            var limpio = (codigo ?? string.Empty).Trim();
            if (EsGtinConValido(limpio))
            {
                limpio = new string(limpio.Where(char.IsDigit).ToArray());
                limpio = limpio.Substring(0, limpio.Length - 1).TrimStart('0');
            }
            return limpio;
        }

        /// <summary>El GTIN completado con ceros a la izquierda hasta 14 dígitos (null queda null).</summary>
        public static string AplicarFormatoGtin(string gtin) =>
            gtin == null ? null : gtin.Trim().PadLeft(14, '0');
    }
}
