using Microsoft.EntityFrameworkCore;

namespace SabioAPI.Services.Comprobantes
{
    /// <summary>
    /// Unidad de venta del artículo (Articulos.Univta): con el comportamiento VALUNIVTA, cada renglón
    /// se vende en múltiplos de ella. Una unidad de 1 o menos, o un artículo que no está, no controla.
    /// </summary>
    public static class UnidadVentaHelper
    {
        /// <summary>El mensaje del primer renglón cuya cantidad no es múltiplo de su unidad de venta; null si todos lo son.</summary>
        public static async Task<string?> ValidarAsync(SabioDbContext.SabioDbContext db, IEnumerable<(string Codart, decimal Cantid)> renglones)
        {
            var lista = renglones.Select(r => ((r.Codart ?? string.Empty).Trim(), r.Cantid)).ToList();
            var codigos = lista.Select(r => r.Item1).Where(c => c.Length > 0).Distinct().ToList();
            if (codigos.Count == 0) return null;

            var unidades = (await db.Articulos.AsNoTracking()
                    .Where(a => codigos.Contains(a.Codigo) && a.Univta > 1)
                    .Select(a => new { a.Codigo, a.Univta }).ToListAsync())
                .GroupBy(a => a.Codigo.Trim()).ToDictionary(g => g.Key, g => g.First().Univta!.Value);

            foreach (var (codart, cantid) in lista)
                if (unidades.TryGetValue(codart, out int univta) && cantid % univta != 0)
                    return $"El artículo {codart} se vende por {univta} unidades: la cantidad {cantid:0.##} no es múltiplo de {univta}.";
            return null;
        }
    }
}
