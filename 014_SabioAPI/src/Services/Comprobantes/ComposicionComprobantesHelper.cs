using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.ComprobantesNoCon;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes
{
    /// <summary>
    /// Hijos de composición de los renglones de un comprobante no contable: cada artículo compuesto
    /// (padre) graba, detrás de su renglón, un renglón por componente (ESHIJO = 1) con el mismo NUMPAD.
    /// </summary>
    public static class ComposicionComprobantesHelper
    {
        /// <summary>Componente a grabar bajo un renglón padre; <see cref="Cantidad"/> es por unidad del padre.</summary>
        public sealed record HijoAGrabar(string Codart, string Descri, decimal Cantidad, decimal Precio);

        /// <summary>
        /// Con la solapa de hijos, arma los componentes de cada línea que los trae; fuera de eso no se
        /// graba ningún hijo. Devuelve el error si un componente no es un artículo existente.
        /// </summary>
        public static async Task<(Dictionary<T, List<HijoAGrabar>> HijosPorLinea, string? Error)> PrepararPorLineaAsync<T>(
            SabioDbContext.SabioDbContext db, bool solapaHijos, IEnumerable<T> lineas,
            Func<T, string> codart, Func<T, List<GrabarHijoComposicionDTO>?> hijos) where T : notnull
        {
            var hijosPorLinea = new Dictionary<T, List<HijoAGrabar>>();
            if (!solapaHijos)
                return (hijosPorLinea, null);

            var conHijos = lineas.Where(l => hijos(l)?.Any(h => !string.IsNullOrWhiteSpace(h.Codart)) == true).ToList();
            var codigos = conHijos.SelectMany(l => hijos(l)!).Select(h => (h.Codart ?? string.Empty).Trim())
                .Where(c => c.Length > 0).Distinct().ToList();
            var nombres = codigos.Count == 0 ? new Dictionary<string, string>()
                : (await db.Articulos.AsNoTracking().Where(a => codigos.Contains(a.Codigo))
                    .Select(a => new { a.Codigo, a.Descri }).ToListAsync())
                    .GroupBy(a => a.Codigo.Trim()).ToDictionary(g => g.Key, g => g.First().Descri ?? string.Empty);

            foreach (var linea in conHijos)
            {
                var lista = new List<HijoAGrabar>();
                foreach (var h in hijos(linea)!.Where(h => !string.IsNullOrWhiteSpace(h.Codart)))
                {
                    var codigo = h.Codart.Trim();
                    if (!nombres.TryGetValue(codigo, out var nombre))
                        return (hijosPorLinea, $"El componente {codigo} del artículo {codart(linea)?.Trim()} no existe.");
                    lista.Add(new HijoAGrabar(codigo, string.IsNullOrWhiteSpace(h.Descri) ? nombre : h.Descri, h.Cantidad, h.Precio));
                }
                hijosPorLinea[linea] = lista;
            }
            return (hijosPorLinea, null);
        }

        /// <summary>
        /// Renglón hijo de <paramref name="padre"/>: mismo comprobante, orden, NUMPAD, depósito y fechas;
        /// la cantidad es la del componente por la del padre (con signo opuesto si el comprobante lo pide).
        /// </summary>
        public static DetmovnoconartModel HijoNoContable(DetmovnoconartModel padre, HijoAGrabar hijo, int numint,
            bool noImprimeHijos, bool signoOpuesto)
        {
            var cantidad = hijo.Cantidad * (padre.Cantid ?? 0m);
            return new DetmovnoconartModel
            {
                Numint = numint, Numero = padre.Numero, Orden = padre.Orden,
                Cantid = signoOpuesto ? -cantidad : cantidad,
                Codart = hijo.Codart, Descri = hijo.Descri, Preuni = hijo.Precio,
                Fecent = padre.Fecent, Ctrcom = 0, Cencos = padre.Cencos, Iva = 0m, Descue = 0m, Tara = 0m,
                Strdes = string.Empty, Eshijo = true, Gtacom = 0, Gtavta = 0, Tranid = 0, Comisi = 0m, Prepar = 0m,
                Priori = 0, Lispre = padre.Lispre, Ajuste = 0m, Valadi = 0m, Noimpr = (short)(noImprimeHijos ? 1 : 0),
                Numpad = padre.Numpad, Estado = padre.Estado, Usuari = padre.Usuari, Canhis = 0m,
                Deposi = padre.Deposi, Fecstk = padre.Fecstk, Cprstk = padre.Cprstk
            };
        }

        /// <summary>
        /// Hijo → padre de los renglones grabados, recorridos por Numint: cada hijo es del último
        /// padre anterior con su mismo NUMPAD (NUMPAD 0 no agrupa).
        /// </summary>
        public static Dictionary<int, int> AsignarHijos(IEnumerable<(int Numint, bool Eshijo, int Numpad)> renglones)
        {
            var padreDeHijo = new Dictionary<int, int>();
            var padrePorNumpad = new Dictionary<int, int>();
            foreach (var (numint, eshijo, numpad) in renglones)
            {
                if (numpad == 0) continue;
                if (!eshijo) padrePorNumpad[numpad] = numint;
                else if (padrePorNumpad.TryGetValue(numpad, out var padre)) padreDeHijo[numint] = padre;
            }
            return padreDeHijo;
        }

        /// <summary>
        /// Pone en cada línea (misma posición que su renglón en <paramref name="padres"/>) los hijos
        /// grabados del comprobante con su NUMPAD, como componentes por unidad del padre.
        /// </summary>
        public static async Task AdjuntarHijosNoContableAsync(SabioDbContext.SabioDbContext db, int numint,
            List<DetmovnoconartModel> padres, List<LineaCarritoConArticuloDTO> lineas)
        {
            var hijos = await db.Detmovnoconart.AsNoTracking()
                .Where(d => d.Numero == numint && d.Eshijo == true && d.Numpad > 0)
                .OrderBy(d => d.Numint).ToListAsync();
            if (hijos.Count == 0) return;

            var asignados = AsignarHijos(padres.Select(p => (p.Numint, p.Eshijo ?? false, p.Numpad ?? 0))
                .Concat(hijos.Select(h => (h.Numint, true, h.Numpad ?? 0))).OrderBy(r => r.Item1));
            for (int i = 0; i < padres.Count && i < lineas.Count; i++)
            {
                var padre = padres[i];
                var suyos = hijos.Where(h => asignados.TryGetValue(h.Numint, out var p) && p == padre.Numint).ToList();
                if (suyos.Count == 0) continue;
                var cantidadPadre = padre.Cantid ?? 0m;
                lineas[i].Articulo.EsComposicion = true;
                lineas[i].Articulo.Componentes = suyos.Select(h => new ComponenteArticuloDTO
                {
                    CodigoArticulo = (h.Codart ?? string.Empty).Trim(),
                    Descripcion = h.Descri ?? string.Empty,
                    Cantidad = cantidadPadre == 0m ? Math.Abs(h.Cantid ?? 0m) : Math.Abs((h.Cantid ?? 0m) / cantidadPadre),
                    Precio = h.Preuni ?? 0m,
                }).ToList();
            }
        }
    }
}
