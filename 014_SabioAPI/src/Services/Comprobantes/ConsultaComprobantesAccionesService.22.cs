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
    }
}
