/*
 * Builds a return document for one accounting entry in the alias's database and posts it through
 * PostSapAsync. It returns that call's result, or a not-found message when the entry or its
 * article rows are missing. The entry header comes from Movcontables, and the product types and
 * VAT rates come from Detmovcontables joined to Articulos. The sign comes from the comprobante
 * configuration for compro. These feed header, item, amount, partner and text objects, which are
 * wrapped into one payload.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using SabioDbContext;

namespace SabioAPI.Services.Comprobantes
{
    public partial class ConsultaComprobantesAccionesService : IConsultaComprobantesAccionesService
    {
        /// <summary>
        /// Needs an asient that exists in Movcontables and has detail rows whose Codart matches an
        /// article; sap must supply the user, URL and password fields used at the end.
        /// </summary>
        public async Task<string> SendDevolucionAsync(string alias, int asient, string compro, long nroAsociado, long nroSucursal, ParametrosModel sap)
        {
            // Holds either a not-found message or the string PostSapAsync returns; the empty value
            // is never returned on any shown path.
            string report = string.Empty;

            MovcontablesModel movcontable = null;
            // One context per call, bound to alias; the early returns and the post all run inside
            // this block, so the context is disposed before the method returns.
            await using (SabioDbContext.SabioDbContext _sabioDbContext = _sabioDbContextFactory.CreateDbContext(alias))
            {
                movcontable = await (from a in _sabioDbContext.Movcontables.AsNoTracking()
                                     where a.Asient == asient
                                     select a).FirstOrDefaultAsync();

                if (movcontable == null)
                {
                    return report = "No se encontro la liqudacion para enviar.";
                }

                // The inner join drops detail rows whose Codart has no matching article, so artic
                // can be empty even when detail rows exist.
                var artic = await (from d in _sabioDbContext.Detmovcontables.AsNoTracking()
                                   join art in _sabioDbContext.Articulos.AsNoTracking() on d.Codart equals art.Codigo
                                   where d.Asient == asient
                                   select new
                                   {
                                       art.Tippro,
                                       art.Iva
                                   })
                         .ToListAsync();
                // An empty join is reported with the same message as a missing entry, so the
                // caller cannot tell the two cases apart.
                if (artic.Count == 0)
                {
                    return report = "No se encontro la liqudacion para enviar.";
                }

                Dictionary<string, ComprobantesModel> comprobantesArchivo = await _sistemaConfigService.GetComprobantesAsync(alias);
                // A missing compro key is not an error: reg stays null.
                comprobantesArchivo.TryGetValue(compro, out var reg);
                // The sign is -1 only when the entry exists with Signo "-"; a null reg or any
                // other value gives 1. Any row with Tippro 1 selects ZLLP. Only the first row's
                // Iva picks the tax code, and unlisted rates such as 10.5 fall to D2.
                decimal signo = reg?.Signo == "-" ? -1 : 1;
                // Tipo de documento según el tipo de producto
                var tipoLote = (artic.Any(d => d.Tippro == 1)) ? "ZLLP" : "ZLC";
                // Código de impuesto según la alícuota de IVA
                var tipoIva = (artic.FirstOrDefault()?.Iva ?? 0m) switch
                {
                    0m => "D0",
                    21m => "D1",
                    27m => "D3",
                    _ => "D2"
                };

                var Documents = new
                {
                    DocumentType = tipoLote,
                    SalesOrganization = "AR10",
                    DistributionChannel = "01",
                    Division = "00",
                    DocumentDate = movcontable.Fecha,
                    Reference = $"{movcontable.Compro}{movcontable.Nrocom}"
                };

                var Item = new
                {
                    Operation = "I",
                    Flag1 = "X",
                    Flag2 = "X",
                    Flag3 = "X",
                    Flag4 = "X",
                    Flag5 = "X",
                    Flag6 = "X"
                };

                // Cálculo de los topes 
                decimal topes = 0;
                // Both tope values stay 0 and are sent as zero.
                decimal totalTopes = 0;
                // Null VAT parts count as 0. Example: sign -1, Iva1 10.5 and Iva2 null give -10.5.
                decimal vImpIva = signo * (movcontable.Iva1 ?? 0) + signo * (movcontable.Iva2 ?? 0);
                // With the same sign and a Total of 121, the net amount becomes -121.
                decimal vTotal = signo * movcontable.Total;

                var Amount = new
                {
                    Topes = topes,
                    TotalTopes = totalTopes,
                    TaxCode = tipoIva,
                    TaxAmount = vImpIva,
                    DiscountAmount = 0m,
                    SurchargeAmount = 0m,
                    NetAmount = vTotal
                };

                // Both partner entries use the same nroAsociado; only the second carries the
                // branch number.
                var CP_UsingExtendedPartner = new
                {
                    results = new object[]
                    {
                        new { PartnerFunction = "AG", Customer = nroAsociado.ToString(), Personnel = "000000" },
                        new { PartnerFunction = "WE", Customer = nroAsociado.ToString(), Personnel = "000000", Branch = nroSucursal.ToString() },
                    }
                };

                // texto extra para el NC
                var InformacionAdicional = new[] {
                        new { TextId = "0001", Text = $"{movcontable.Compro}{movcontable.Nrocom}" },
                        new { TextId = "0002", Text = movcontable.Observ },
                        new { TextId = "0003", Text = movcontable.Nrocae },
                        new { TextId = "0004", Text = movcontable.Feccae.HasValue ? movcontable.Feccae.Value.ToShortDateString() : null }
                    };

                // The property names of these anonymous objects give the payload its structure as
                // handed to PostSapAsync.
                var data = new
                {
                    CP_CommonHeader = Documents,
                    CP_Item = Item,
                    CP_Amount = Amount,
                    CP_UsingExtendedPartner = CP_UsingExtendedPartner,
                    CP_Text = new { results = InformacionAdicional } // Detalles Adicionales
                };

                // Arguments go in the order user, URL, password, then payload; the result replaces
                // report unchanged.
                report = await PostSapAsync
                (
                    sap.Texto1, // Usuario
                    sap.Memo1, // URL
                    sap.Memo2, // Password
                    data
                );
            }
            return report;
        }
    }
}
