using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using SabioAPI.Extensions;

namespace SabioAPI.Services
{
    /// <summary>
    /// Filtros de exportaciones con varios valores: normaliza los valores recibidos y traduce las listas a
    /// un parámetro por valor en la consulta.
    /// </summary>
    public static class FiltrosVarios
    {
        /// <summary>
        /// Tope de valores por filtro: protege contra un filtro desbocado.
        /// </summary>
        public const int TopeValores = 1500;

        /// <summary>
        /// Normaliza un valor de filtro: si llega como un arreglo JSON se devuelve como lista, sin nulos ni
        /// textos vacíos y con a lo sumo <see cref="TopeValores"/> valores; el resto se devuelve como escalar.
        /// </summary>
        public static object Desempaquetar(object valor)
        {
            if (valor is JsonElement element && element.ValueKind == JsonValueKind.Array)
            {
                // Nulls and blank texts are removed before Take, so the cap counts only useful
                // values: with 2000 elements, 5 of them empty, the first 1500 that are left are
                // kept.
                return element.EnumerateArray().Select(v => v.UnwrapForDb())
                    .Where(v => v != null && !(v is string s && string.IsNullOrWhiteSpace(s)))
                    .Take(TopeValores).ToList();
            }
            // A JSON array yields List<object>, which EsLista, Primero and Aplicar depend on to
            // tell a list from a scalar.
            return valor.UnwrapForDb();
        }

        /// <summary>True si el valor es una lista (varios valores en un filtro).</summary>
        public static bool EsLista(object valor) => valor is List<object>;

        /// <summary>
        /// Primer valor del filtro: si es una lista, su primer elemento (o null si está vacía); si no, el
        /// valor tal cual.
        /// </summary>
        public static object Primero(object valor) => valor is List<object> lista ? lista.FirstOrDefault() : valor;

        /// <summary>
        /// Traduce un filtro con lista de valores (<c>col IN (@col)</c>) a <c>col IN (@col__0, @col__1, ...)</c>
        /// con un parámetro por valor. Devuelve la consulta reescrita y el conjunto de parámetros a pasar.
        /// </summary>
        /// <param name="sql">Consulta del esquema.</param>
        /// <param name="filtros">Filtros normalizados con <see cref="Desempaquetar"/>.</param>
        public static (string sql, Dictionary<string, object> parametros) Aplicar(string sql, IReadOnlyDictionary<string, object> filtros)
        {
            var parametros = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            foreach (var (columna, valor) in filtros)
            {
                if (!(valor is List<object> lista))
                {
                    parametros[columna] = valor;
                    continue;
                }
                // El parámetro base conserva el primer valor (null si la lista está vacía).
                parametros[columna] = lista.FirstOrDefault();
                var nombres = new List<string>(lista.Count);
                for (var i = 0; i < lista.Count; i++)
                {
                    // A double underscore keeps the names made here apart from other filter
                    // columns: values a, b give col__0 and col__1.
                    var nombre = columna + "__" + i;
                    parametros[nombre] = lista[i];
                    nombres.Add("@" + nombre);
                }
                // An empty list does not rewrite the query; IN (@col) then binds to null and
                // matches no row.
                if (nombres.Count > 0)
                {
                    // Only the exact form IN (@col) is replaced; \b and the closing parenthesis
                    // stop @col from matching @columna or a wider expression.
                    sql = Regex.Replace(sql, @"\bIN\s*\(\s*@" + Regex.Escape(columna) + @"\s*\)",
                        _ => "IN (" + string.Join(", ", nombres) + ")", RegexOptions.IgnoreCase);
                }
            }
            return (sql, parametros);
        }
    }
}
