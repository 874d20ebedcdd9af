using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Reflection;
using SabioAPI.Interfaces;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public partial class ArticulosAbmService : ServiceErrorBase, IArticulosAbmService
    {
        /// <summary>El mensaje de la excepción más interna (p. ej. el error de la base detrás del de EF).</summary>
        private static string MensajeRaiz(Exception ex) => ex.GetBaseException().Message;

        /// <summary>
        /// Las columnas de ARTICULOS con su valor como texto, para el log de cambios: null vacío,
        /// números y fechas en cultura invariante, lógicos 1/0 (como se guardan).
        /// </summary>
        private static IEnumerable<(string Col, string Val)> ColumnasParaLog(ArticulosModel a)
        {
            foreach (PropertyInfo p in typeof(ArticulosModel).GetProperties())
            {
                var columna = p.GetCustomAttribute<ColumnAttribute>()?.Name;
                if (columna == null)
                    continue;
                string val = p.GetValue(a) switch
                {
                    null => string.Empty,
                    bool b => b ? "1" : "0",
                    DateTime d => d.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                    IFormattable f => f.ToString(null, CultureInfo.InvariantCulture),
                    var o => o.ToString() ?? string.Empty
                };
                yield return (columna, val);
            }
        }

        /// <summary>
        /// El título de la versión del lote, como el de cuentas: (3, 2) da "Alta de 3 artículos y
        /// cambio de 2"; con los dos en cero, "Cambio de 0 artículos".
        /// </summary>
        private static string TituloDelLote(int altas, int cambios)
        {
            if (altas > 0 && cambios > 0)
                return $"Alta de {altas:N0} {(altas == 1 ? "artículo" : "artículos")} y cambio de {cambios:N0}";
            if (altas > 0)
                return $"Alta de {altas:N0} {(altas == 1 ? "artículo" : "artículos")}";
            return $"Cambio de {cambios:N0} {(cambios == 1 ? "artículo" : "artículos")}";
        }
    }
}
