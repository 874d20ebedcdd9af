using System.ComponentModel.DataAnnotations.Schema;
using System.Globalization;
using System.Reflection;
using Microsoft.EntityFrameworkCore;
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
    
        /// <summary>
        /// La opción del atributo con ese texto (sin distinguir mayúsculas ni espacios extremos); si
        /// no existe se da de alta y se graba, con el número siguiente (NUMERO es la clave de toda la
        /// tabla) y el texto recortado al largo de una opción.
        /// </summary>
        private async Task<Atributos_OpcionesModel> BuscarOCrearOpcionAtributoAsync(int atributo, string texto)
        {
            var valor = texto.Trim();
            if (valor.Length > LargoOpcionAtributo)
                valor = valor[..LargoOpcionAtributo];
            var clave = valor.ToUpper();
            await using var db = _dbFactory.CreateDbContext(TryGetAlias());
            var existente = await db.Atributos_Opciones.AsNoTracking()
                .FirstOrDefaultAsync(o => o.Atributo == atributo && o.Valor != null && o.Valor.Trim().ToUpper() == clave);
            if (existente != null)
                return existente;
            var nueva = new Atributos_OpcionesModel
            {
                Numero = (await db.Atributos_Opciones.MaxAsync(o => (int?)o.Numero) ?? 0) + 1,
                Atributo = atributo,
                Valor = valor
            };
            db.Atributos_Opciones.Add(nueva);
            await db.SaveChangesAsync();
            return nueva;
        }
    
        /// <summary>
        /// Por qué una fila de planilla no puede cambiar el artículo (bloqueo BLOQARTICU, como en
        /// GuardarAsync): su código cae en el rango Desde-Hasta, su tipo no está entre los liberados y
        /// cambia código, descripción, tipo de producto, unidad o IVA (la planilla no trae la clave).
        /// null si puede.
        /// </summary>
        private static string? Bloqueado(ArticulosModel anterior, QuataTia.DTOs.Articulos.ArticuloABMFichaDTO ficha,
            (long Desde, long Hasta, string Clave, List<int> RubrosBloqueados) bloqueo)
        {
            var valor = ValLegacy(anterior.Codigo);
            if (!(bloqueo.Desde > 0 && bloqueo.Hasta > bloqueo.Desde && valor >= bloqueo.Desde && valor <= bloqueo.Hasta)
                || bloqueo.RubrosBloqueados.Contains(anterior.Tippro))
                return null;
            var cambia = anterior.Codigo != ficha.Codigo || (anterior.Descri ?? "") != ficha.Descri || anterior.Tippro != ficha.Tippro
                || anterior.Unidad != ficha.Unidad || (anterior.Iva ?? 0) != ficha.Iva;
            return cambia
                ? $"El código del artículo está bloqueado (códigos {bloqueo.Desde} a {bloqueo.Hasta}): no se pueden cambiar código, descripción, tipo de producto, unidad o IVA."
                : null;
        }
    }
}
