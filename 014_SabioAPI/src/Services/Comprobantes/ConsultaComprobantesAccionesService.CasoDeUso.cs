using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioAPI.Services.Liquidaciones;
using QuataTia.DTOs.Comprobantes.ConsultaComprobantes;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes
{
    public partial class ConsultaComprobantesAccionesService : IConsultaComprobantesAccionesService
    {
        /// <summary>
        /// Devuelve el codigo de caso de uso asociado a (Negocio+Boca+CodigoIva)
        /// para un formulario dado. Busca en Usecase donde FORMUL coincide (case-insensitive)
        /// y PARAME comienza con "{Negocio}{Boca}{CodigoIva};" (formato de Parameters.DatNumer).
        /// Devuelve null si no hay match o si alguno de los inputs es invalido.
        /// </summary>
        public async Task<LiquiCasoDeUso?> ObtenerUseCasePorNegocioBocaIva(string formulario, string compro, List<int> negocios, List<decimal> ivas, int boca, SabioDbContext.SabioDbContext db)
        {
            // Only the trimmed stored value is upper-cased and compared. The incoming formulario
            // is not trimmed, so surrounding spaces in it prevent a match.
            var filas = await db.Usecase.AsNoTracking()
                .Where(u => u.Formul != null && u.Formul.Trim().ToUpper() == formulario.ToUpper())
                .Select(u => new { u.Codigo, u.Parame })
                .ToListAsync();

            var alicuotas = new Dictionary<int, decimal>();
            var parametrosIva = await db.Parametros.AsNoTracking()
                .Where(p => p.Codigo.StartsWith("PORIVA"))
                .Select(p => new { p.Codigo, p.Numer1 })
                .ToListAsync();

            foreach (var parametro in parametrosIva)
            {
                // The text after the six-character "PORIVA" prefix must parse as an int, so codes
                // with a non-numeric suffix are skipped. If two codes parse to the same number,
                // the later one overwrites the earlier.
                if (int.TryParse(parametro.Codigo.Trim().AsSpan(6), out int codigoIva))
                {
                    // A null Numer1 is stored as a 0 rate.
                    alicuotas[codigoIva] = parametro.Numer1.GetValueOrDefault();
                }
            }

            // Matching runs in memory on the loaded rows. Business-unit order wins first, then tax
            // order, then an ordinal UseCase tiebreak so equal candidates resolve the same way
            // every time.
            return filas
                .Select(u => CrearCasoDeUso(u.Codigo, u.Parame, formulario, compro, negocios, ivas, boca, alicuotas))
                .Where(c => CoincideNegocioBoca(c, negocios, boca))
                .Where(c => CoincideIva(c, compro, ivas, alicuotas))
                .OrderBy(c => OrdenNegocio(c, negocios))
                .ThenBy(c => OrdenIva(c, ivas, alicuotas))
                .ThenBy(c => c.UseCase, StringComparer.Ordinal)
                .FirstOrDefault();
        }

        /// <summary>El caso de uso leído de su PARAME, como lo lee la liquidación.</summary>
        private static LiquiCasoDeUso CrearCasoDeUso(string codigo, string parame, string formulario, string compro,
            List<int> negocios, List<decimal> ivas, int boca, Dictionary<int, decimal> alicuotas)
            => LiquiCasoDeUso.Desde((codigo ?? string.Empty).Trim(), formulario, parame ?? string.Empty);

        /// <summary>
        /// El caso alcanza a alguno de los negocios del comprobante (sin negocios en el detalle
        /// cualquiera sirve) y a su punto de venta: la boca del caso o una de sus PtosVtas (boca 0,
        /// desconocida, no filtra).
        /// </summary>
        private static bool CoincideNegocioBoca(LiquiCasoDeUso caso, List<int> negocios, int boca)
        {
            var negocioOk = negocios.Count == 0 || caso.Negocios.Any(negocios.Contains);
            var bocaOk = boca == 0 || caso.Boca == boca || caso.PtosVtas.Contains(boca);
            return negocioOk && bocaOk;
        }

        /// <summary>El caso emite el comprobante (Compro1, Compro2 o Compro3) y su IVA alcanza al de la operación.</summary>
        private static bool CoincideIva(LiquiCasoDeUso caso, string compro, List<decimal> ivas, Dictionary<int, decimal> alicuotas)
        {
            var c = (compro ?? string.Empty).Trim();
            var emite = string.Equals(caso.Compro1, c, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(caso.Compro2, c, StringComparison.OrdinalIgnoreCase)
                        || caso.Compro3.Contains(c, StringComparer.OrdinalIgnoreCase);
            return emite && MismoIva(caso, alicuotas, ivas);
        }

        /// <summary>Posición del primer negocio del caso en la lista del comprobante; menor gana.</summary>
        private static int OrdenNegocio(LiquiCasoDeUso caso, List<int> negocios)
            => caso.Negocios.Select(n => negocios.IndexOf(n)).Where(i => i >= 0).DefaultIfEmpty(int.MaxValue).Min();

        /// <summary>Un caso con la alícuota exacta de la operación va antes que uno que no discrimina IVA.</summary>
        private static int OrdenIva(LiquiCasoDeUso caso, List<decimal> ivas, Dictionary<int, decimal> alicuotas)
            => alicuotas.TryGetValue(caso.PorIva, out var cuanto) && ivas.Contains(cuanto) ? 0 : 1;
    }
}
