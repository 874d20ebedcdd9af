/*
 * Builds an account catalogue: each account picked by a query is loaded with its client contacts,
 * account products, recent billing rows and matching opportunities. Both public entry points
 * delegate to MaestrosCatalogoAsync. It scopes accounts by territory and office (0 meaning any)
 * and tries accounts assigned to named admins first, falling back to executive accounts when that
 * yields nothing. GenerarUnaCarga loads in a fixed order: one query for the accounts, bulk queries
 * keyed by the distinct client ids, one opportunity query per account, then in-memory assembly of
 * one CuentaRadiografiaDTO per account.
 */
using System.Text.RegularExpressions;
using QuataTia.DTOs;
using SabioAPI.Interfaces;
using QuataTia.DTOs.RalbeTia;
using SabioDbContext;
using Microsoft.EntityFrameworkCore;
using System.Linq;

namespace SabioAPI.Services.Domain
{
    public sealed partial class MaestrosIAService : ServiceErrorBase, IMaestrosIAService
    {
        /// <summary>
        /// Returns at most tope accounts from consulta in CuentaId order, each as a
        /// CuentaRadiografiaDTO. An empty account page returns an empty list before any other query
        /// runs. Every query is awaited in turn on db, so the context never runs two at once.
        /// </summary>
        private async Task<List<CuentaRadiografiaDTO>> GenerarUnaCarga(
            IQueryable<CuentasModel> consulta, int tope, CancellationToken ct, SabioDbContext.SabioDbContext db)
        {
            /// Carga todo junto de una cuenta
            List<CuentaRadiografiaDTO> lista = new();

            /// 1) Lista simple de cuentas
            var cuentas = await consulta
                .OrderBy(x => x.CuentaId)
                .Take(tope)
                .Select(x => new
                {
                    CuentaId = x.CuentaId,

                    ClienteId = x.ClienteId,
                    RazonSocial = x.Cliente.RazonSocial,
                    Codigo = x.Cliente.Codigo,

                    TipoCuentaId = x.TipoCuentaId,
                    TipoCuentaDescripcion = x.TipoCuenta.Descripcion,

                    TerritorioId = x.TerritorioId,
                    OficinaId = x.OficinaId,
                    AsignadoAId = x.AsignadoAId,
                    AsignadoANombre = x.AsignadoA.Personal.Nombres + " " + x.AsignadoA.Personal.Apellido,

                    Estatus = x.Estatus,
                    Rating = x.Rating,
                    EsActivo = x.EsActivo,

                    Cuenta = ((x.TerritorioId + "-" + x.OficinaId + "-" + x.AsignadoAId + "-" + x.ClienteId)
                              + ((x.TerritorioId + "-" + x.OficinaId + "-" + x.AsignadoAId + "-" + x.ClienteId).EndsWith("_") ? "" : "_"))
                }).ToListAsync(ct);

            { } if (cuentas.Count == 0) { return lista; } /// Paro

            /// 2) Combos
            List<int> clienteIds = cuentas.Select(x => x.ClienteId).Distinct().ToList();
            // Contacts for all loaded clients come from one query and are split per client during
            // assembly, so a client without contacts gets an empty list.
            List<ClienteContactoDTO> contactos = await db.ClienteContactos
                .AsNoTracking()
                .Where(c => clienteIds.Contains(c.ClienteId))
                .Select(c => new ClienteContactoDTO
                {
                    ClienteContactoId = c.ClienteContactoId,
                    ClienteId = c.ClienteId,
                    ContactoId = c.ContactoId,
                    NombreCompleto = c.Contacto.Personal.Nombres + " " + c.Contacto.Personal.Apellido,
                    PuestoLaboral = c.PuestoLaboral,
                    EsOperativo = c.EsOperativo,
                    EsDecisor = c.EsDecisor,
                    EsConstructor = c.EsConstructor,
                    EsEstrategico = c.EsEstrategico,
                    EsAprobador = c.EsAprobador,
                    EsSensible = c.EsSensible,
                    EsSustituto = c.EsSustituto
                })
                .ToListAsync(ct);

            // Active campaign types and active products are read once and attached unfiltered to
            // every account as selection lists.
            List<TipoCampanaDTO> tipoCampanaCombo = await db.TipoCampanas
                .AsNoTracking()
                .Where(t => t.EsActivo == true)
                .Select(t => new TipoCampanaDTO
                {
                    TipoCampanaId = t.TipoCampanaId,
                    Descripcion = t.Descripcion
                }).ToListAsync(ct);

            List<ProductoDTO> productoCombo = await db.Productos
                .AsNoTracking()
                .Where(t => t.EsActivo == true)
                .Select(t => new ProductoDTO
                {
                    ProductoId = t.ProductoId,
                    Descripcion = t.Descripcion,
                    ProductoGAId = (int)t.ProductoGAId
                }).ToListAsync(ct);

            /// 3) Productos: ClienteId -> dto con FechaSolicitud

            var productos = await db.CuentaProductos
                .AsNoTracking()
                .Where(p => clienteIds.Contains(p.ClienteId))
                .Select(p => new
                {
                    p.ClienteId,
                    p.CuentaProductoId,
                    p.Nombre,
                    p.ProductoId,
                    p.ProductoGAId,
                    p.TipoCampanaId,
                    AD = db.CuentaProductosMecanicasModels
                        .AsNoTracking()
                        .Where(x => x.CuentaProductoId == p.CuentaProductoId)
                        .OrderByDescending(x => x.FechaCreado)
                        .Select(x => x.AD)
                        .FirstOrDefault()
                })
                .ToListAsync(ct);

            // Groups account products by client. FechaSolicitud is the FechaCreado of the AD taken
            // from the product's newest mechanics record (ordered by FechaCreado descending), or
            // DateTime's default when there is none. Clients missing from this dictionary get an
            // empty list at assembly.
            var pDict = productos
                .GroupBy(p => p.ClienteId)
                .ToDictionary(
                    g => g.Key,
                    g => g.Select(p => new ProductoDTO
                    {
                        CuentaProductoId = p.CuentaProductoId,
                        Descripcion = p.Nombre,
                        ProductoId = p.ProductoId,
                        ProductoGAId = p.ProductoGAId,
                        TipoCampanaId = p.TipoCampanaId,
                        FechaSolicitud = p.AD != null ? p.AD.FechaCreado : default
                    }).ToList()
                );

            /// 4) Facturaciones: ClienteId -> las de los meses recientes
            var rawFacturaciones = await db.Facturacions
                .AsNoTracking()
                .Where(x => clienteIds.Contains(x.ClienteId))
                .Where(x => (x.Año == DateTime.Now.Year) || ((x.Año == DateTime.Now.AddYears(-1).Year) && (x.Mes > (DateTime.Now.Month - 4))))
                .Select(x => new { x.ClienteId, x.Mes, x.Año, x.ImporteConIva, x.DescripcionProducto, x.Letra, x.TerritorioId, x.AsignadoAId })
                .ToListAsync(ct);

            // Rows come from the current year, plus previous-year months above the current month
            // minus 4: in October that keeps July to December, while from January to April the
            // threshold is zero or less and the whole previous year passes. CodigoCli and
            // FacturacionId are both Mes times Año (month 3 gives three times the year). Fecha is
            // today's date, not the billing month, and CategoriaIa keeps at most the first 10
            // characters of the description.
            List<FacturacionDTO> facturaciones = rawFacturaciones
                .Select(x => new FacturacionDTO
                {
                    ClienteId = x.ClienteId,
                    Mes = x.Mes,
                    CodigoCli = x.Mes * x.Año,
                    Fecha = DateTime.Now.Date,
                    MonedaLetra = x.Letra ?? "",
                    Importe = x.ImporteConIva ?? 0M,
                    FacturacionId = x.Mes * x.Año,
                    CategoriaIa = x.DescripcionProducto?.Substring(0, Math.Min(10, x.DescripcionProducto.Length)) ?? ""
                }).ToList();

            /// 5) Las Oportunidades Vigentes de la cuenta
            var opsPorCuenta = new Dictionary<int, List<OportunidadMinDTO>>();
            // Opportunities take one query per account, so a full page adds up to tope round
            // trips. Every account gets an entry here, which the assembly step relies on when it
            // indexes opsPorCuenta.
            foreach (var cu in cuentas)
            {
            // An opportunity matches when it is in the account's territory and is unassigned
            // (AsignadoA 0) or assigned to the account's assignee. It must also belong to the
            // client, by id or by identical RazonSocial and Codigo. At most tope are kept in
            // OportunidadId order, and a null EsActivo becomes false.
            opsPorCuenta[cu.CuentaId] = await db.Oportunidads
                .AsNoTracking()
                .Where(o => o.TerritorioId == (short)cu.TerritorioId)
                .Where((o => o.AsignadoA == 0 || o.AsignadoA == (short)cu.AsignadoAId))
                .Where(o => o.ClienteId == cu.ClienteId ||
                  (o.Cliente.RazonSocial == cu.RazonSocial
                   && o.Cliente.Codigo == cu.Codigo))
                .OrderBy((o => o.OportunidadId))
                .Take(tope)
                .Select(o => new OportunidadMinDTO
                {
                    OportunidadId = o.OportunidadId,
                    Oportunidad = o.Oportunidad1,
                    Monto = o.Monto,
                    FechaCierre = o.FechaCierre,
                    EsActivo = o.EsActivo == null ? false : (bool)o.EsActivo
                })
                .ToListAsync(ct);
            }

            /// 6) Cargar
            foreach (var item in cuentas)
            {
                /// Las facturaciones con los códigos que me sirven
                var FacturacionList = facturaciones
                    .Where(f => f.ClienteId == item.ClienteId)
                    .ToList();

                // codigoCliPar is the first digit run after any leading non-digits. codigoCliMid
                // is the first run of 3 to 5 digits that neither starts the code nor touches other
                // digits. Either is 0 when absent, including for a null code. For "A12-4567",
                // codigoCliPar is 12 and codigoCliMid is 4567, since 12 has only two digits.
                var pmatch = Regex.Match(item.Codigo ?? "", @"^\D*(\d+)");
                var cmatch = Regex.Match(item.Codigo ?? "", @"(?<!^)(?<!\d)\d{3,5}(?!\d)");
                var codigoCliPar = pmatch.Success ? pmatch.Groups[1].Value : "0";
                var codigoCliMid = cmatch.Success ? cmatch.Value : "0";

                // Holds the client's billing rows next to the two code numbers; the account's own
                // Facturaciones property receives a separate list with the same rows.
                EntityFacturacion entityFacturacion = new EntityFacturacion
                {
                    CodigoCliPar = Convert.ToInt32(codigoCliPar),
                    CodigoCliMid = Convert.ToInt32(codigoCliMid),
                    Facturaciones = FacturacionList
                };

                // The Cuenta key reads like "3-12-45-900_" for territory 3, office 12, assignee 45
                // and client 900. The combos are the same list
                // instances for every account, so changing one changes all.
                lista.Add(new CuentaRadiografiaDTO
                {
                    Cuenta = item.Cuenta,
                    CuentaId = item.CuentaId,

                    TerritorioId = item.TerritorioId,
                    OficinaId = item.OficinaId,
                    AsignadoAId = item.AsignadoAId,
                    AsignadoANombre = item.AsignadoANombre,
                    ClienteId = item.ClienteId,
                    RazonSocial = item.RazonSocial,
                    Codigo = item.Codigo,

                    TipoCuentaId = item.TipoCuentaId,
                    TipoCuentaDescripcion = item.TipoCuentaDescripcion,
                    Estatus = item.Estatus,

                    Rating = (double?)item.Rating,
                    EsActivo = item.EsActivo ?? false,

                    Contactos = contactos.Where(c => c.ClienteId == item.ClienteId).ToList(),
                    TipoCampanas = tipoCampanaCombo,
                    Productos = productoCombo,
                    ProductosCuenta = pDict.TryGetValue(item.ClienteId, out var list) ? list : new List<ProductoDTO>(),

                    Facturaciones = facturaciones
                        .Where(f => f.ClienteId == item.ClienteId)
                        .ToList(),

                    EntityFacturacion = entityFacturacion,
                    Oportunidades = opsPorCuenta[item.CuentaId]
                });
            }

            { } return lista; /// Fin
        }

        /// <summary>
        /// Passes solodesde 0 and a date one year and one month before now to the shared catalogue
        /// builder.
        /// </summary>
        public Task<CuentaCatalogoDTO> CatalogoSoloOportunidadesActivasAsync(int territorioId, int oficinaId, int limite = 20, CancellationToken ct = default) => MaestrosCatalogoAsync(territorioId, oficinaId, solodesde: 0, (DateTime.Now).AddYears(-1).AddMonths(-1), limite, ct);
        /// <summary>
        /// Passes solodesde 1 and a date 539 days before now, that is 18 thirty-day months less one
        /// day.
        /// </summary>
        public Task<CuentaCatalogoDTO> CatalogoConCierrePrevioAsync(int territorioId, int oficinaId, int limite = 20, CancellationToken ct = default) => MaestrosCatalogoAsync(territorioId, oficinaId, solodesde: 1, (DateTime.Now).AddDays(-18 * 30 + 1), limite, ct);
        private async Task<CuentaCatalogoDTO> MaestrosCatalogoAsync(
            int territorioId, int oficinaId, int solodesde, DateTime fecha, int limite = 20, CancellationToken ct = default)
        {
            // resultado exists before the try so the catch can return it. Any exception,
            // cancellation through ct included, is reported only as IsSuccessful false, with
            // Cuentas not assigned.
            CuentaCatalogoDTO resultado = new CuentaCatalogoDTO();
            try
            {
                // limite is clamped to 1..100, so 0 becomes 1 and 500 becomes 100; this tope also
                // caps opportunities per account.
                int tope = Math.Clamp(limite, 1, 100);

                // Ids of named admins in the requested office and territory, where 0 for either
                // means any. ToList runs this synchronously so the ids can feed the Contains
                // below.
                var admins = db.Admins.Where(a => (a.OficinaId == oficinaId || oficinaId == 0) && (a.TerritorioId == territorioId || territorioId == 0)
                                                  && a.NombreAdmin != null).Select(a => (int)a.AdminId).ToList();

                // Active accounts in scope whose assignee is one of those admins; it stays an
                // unexecuted query and is ordered and paged inside GenerarUnaCarga.
                var queryAdmin = db.Cuentas.Where(c => (c.OficinaId == oficinaId || oficinaId == 0) && (c.TerritorioId == territorioId || territorioId == 0)
                                                      && c.EsActivo == true && admins.Contains((int)c.AsignadoAId));

                List<CuentaRadiografiaDTO> lista = await GenerarUnaCarga(queryAdmin, tope, ct, db);

                // Only when no admin-assigned account is found does it retry with executive
                // accounts; that query has neither the EsActivo nor the admin condition.
                if (lista.Count == 0)
                {
                    var queryExec = db.Cuentas.Where(c => (c.OficinaId == oficinaId || oficinaId == 0) && (c.TerritorioId == territorioId || territorioId == 0)
                                                      && c.EsExecutive == true);
                    lista = await GenerarUnaCarga(queryExec, tope, ct, db);
                }

                { } resultado.Cuentas = lista; resultado.IsSuccessful = true; { } return resultado; /// Fin
            }
            catch { { } resultado.IsSuccessful = false; { } return resultado; }
        }
    }
}
