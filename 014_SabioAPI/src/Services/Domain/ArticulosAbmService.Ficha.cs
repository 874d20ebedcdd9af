/*
 * Builds the article record shown by the article maintenance screen, searches articles and
 * computes price breakdowns, all scoped to the company alias read from the user's claims.
 * ObtenerFichaAsync opens one context per alias and hands it to the loaders for providers, price
 * lists, composition, applications and families, so every query of a record hits the same
 * database. Provider and price list figures are loaded only when the price permission holds, and
 * cost and price figures are blanked otherwise. CalcularPrecios works without a database and
 * derives cost, discount, markup, list price, VAT, internal tax and total from whichever value the
 * request fixes. The static _tipoComboRevisado set is shared by all requests, so the combo
 * attribute type check runs once per alias per process.
 */
using System.Collections.Concurrent;
using System.Globalization;
using System.Security.Claims;
using Comunes;
using Microsoft.AspNetCore.Http;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Articulos;
using SabioDbContext;

namespace SabioAPI.Services.Domain;

public partial class ArticulosAbmService : ServiceErrorBase, IArticulosAbmService
{
    /// <summary>
    /// Failures are reported through Success and Error on the returned DTO instead of by throwing:
    /// an unauthorized error when there is no alias, not found for an unknown code, and a logged
    /// generic error for any exception after the context is opened.
    /// </summary>
    public async Task<ArticuloABMFichaResponseDTO> ObtenerFichaAsync(string codart)
    {
        var response = new ArticuloABMFichaResponseDTO();

        // The alias is the lowercased "Alias" claim. Without it no database is opened, because the
        // context factory needs the alias to choose the company database.
        var alias = TryGetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            response.Success = false;
            response.Error = CreateUnauthorizedError("No se pudo identificar la empresa.");
            return response;
        }

        try
        {
            // The context is disposed when the method returns. The loaders and
            // AsegurarTipoComboAsync receive this same instance instead of opening their own.
            using var db = _dbFactory.CreateDbContext(alias);

            // The lookup matches the code exactly. Every read in this record uses AsNoTracking, so
            // nothing loaded here is saved by a later SaveChangesAsync.
            var articulo = await db.Articulos.AsNoTracking().FirstOrDefaultAsync(x => x.Codigo == codart);
            if (articulo == null)
            {
                response.Success = false;
                response.Error = CreateNotFoundError("No se encontró el artículo.");
                return response;
            }

            var ficha = MapEntityToFicha(articulo);
            // An article whose model or subrubro has no matching row gets brand or rubro 0, not an
            // error.
            ficha.Marca = await db.Modelo.AsNoTracking()
                .Where(m => m.Numero == articulo.Modelo).Select(m => m.Marca).FirstOrDefaultAsync() ?? 0;
            ficha.Rubro = await db.Subrubros_Art.AsNoTracking()
                .Where(s => s.Numero == articulo.Subrub).Select(s => s.Rubro).FirstOrDefaultAsync();

            // The permission is checked per alias. When it is missing, the provider and list
            // collections are not loaded at all and stay as MapEntityToFicha left them.
            var puedeVerPrecios = await _sistemaConfig.TienePermisoAsync(alias, PermisoPrecios);
            if (puedeVerPrecios)
            {
                ficha.Proveedores = await CargarProveedoresAsync(db, codart);
                // The article's VAT rate, with null taken as 0, is copied onto every list row so
                // the client can compute final prices row by row.
                ficha.Listas = await CargarListasAsync(db, codart, articulo.Iva ?? 0);
            }
            else
            {
                // Sin el permiso de precios, los datos económicos se oscurecen.
                ficha.Cosrep = 0;
                ficha.Prelis = 0;
                ficha.Poruti = 0;
                ficha.Bonifi = 0;
                ficha.Struti = null;
                ficha.Strbon = null;
            }

            // Composition, applications, families and stock load whatever the price permission
            // says. The component rows carry their own cost and price figures, blanked like the
            // article's without the permission.
            ficha.Composicion = await CargarComposicionAsync(db, codart);
            // The blanking runs after loading so that component codes, descriptions and quantities
            // still reach a user without the price permission. Only the money fields are zeroed,
            // and this includes the header row.
            if (!puedeVerPrecios)
                ficha.Composicion.ForEach(c => { c.Cosrep = 0; c.Prelis = 0; c.Total = 0; });
            ficha.Aplicaciones = await CargarAplicacionesAsync(db, codart);
            ficha.Familias = await CargarFamiliasAsync(db, codart);

            // El tipo de atributo combo puede faltar en el catálogo de la base: se da de alta antes de
            // cargar los atributos.
            await AsegurarTipoComboAsync(db, alias);

            // A null result from ArmarAtributosAsync yields an empty list. No cancellation token
            // is passed, so the attribute load cannot be cancelled by the request.
            ficha.Atributos = (await ArmarAtributosAsync(db, articulo, CancellationToken.None))?.Atributos ?? new();

            // Stock comes from the separate articles service, which is looked up by code. When
            // that detail is null, StockActual stays null rather than 0.
            var detalle = await _articulosService.ObtenerDetalleArticuloABMAsync(codart);
            ficha.StockActual = detalle?.Stock;

            response.Ficha = ficha;
            return response;
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "ArticulosAbmService.ObtenerFichaAsync {Codart}", codart);
            response.Success = false;
            response.Error = CreateGenericError("No se pudo cargar la ficha del artículo.", ex);
            return response;
        }
    }

    /// <summary>
    /// Provider rows are read in Numero order and joined in memory with whole-table dictionaries of
    /// provider accounts and currencies. ToDictionaryAsync throws on a duplicate key, and such an
    /// exception surfaces as the generic error of ObtenerFichaAsync. The stored Nompro wins over
    /// the account name, and the account name is looked up by Codpro, with null taken as 0.
    /// </summary>
    private static async Task<List<ArticuloABMProveedorEdicionDTO>> CargarProveedoresAsync(SabioDbContext.SabioDbContext db, string codart)
    {
        var filas = await db.Artipr
            .AsNoTracking()
            .Where(p => p.Codart == codart)
            .OrderBy(p => p.Numero)
            .Select(p => new
            {
                p.Numero, p.Monprov, p.Codpro, p.Codigo, p.Nompro, p.Porc1, p.Porc2,
                p.Porc3, p.Porc4, p.Porc5, p.Porc6, p.Precio, p.Coment, p.Pprecio, p.Classif
            })
            .ToListAsync();

        // Returning early skips the three lookup queries when the article has no providers.
        if (filas.Count == 0)
        {
            return new List<ArticuloABMProveedorEdicionDTO>();
        }

        var proveedores = await db.Cuentas
            .AsNoTracking()
            .Where(p => p.Tipo == TipoCuentaProveedor && p.Numint != 0)
            .ToDictionaryAsync(p => p.Numint, p => p.Nombre);

        var monedas = await db.Monedas.AsNoTracking().ToDictionaryAsync(m => m.Numero, m => m.Simbol);

        // Only the first Defmon row is read. When the table is empty, the value is 0.
        var defMon = await db.Defmon.AsNoTracking().Select(d => d.Porcen).FirstOrDefaultAsync() ?? 0;

        var lista = new List<ArticuloABMProveedorEdicionDTO>();
        foreach (var p in filas)
        {
            var esLocal = p.Monprov == null || p.Monprov != defMon;
            lista.Add(new ArticuloABMProveedorEdicionDTO
            {
                Numero = p.Numero,
                Codigo = p.Codpro ?? 0,
                Nombre = p.Nompro ?? proveedores.GetValueOrDefault(p.Codpro ?? 0, string.Empty),
                Codint = p.Codigo,
                Porc1 = p.Porc1 ?? 0,
                Porc2 = p.Porc2 ?? 0,
                Porc3 = p.Porc3 ?? 0,
                Porc4 = p.Porc4 ?? 0,
                Porc5 = p.Porc5 ?? 0,
                Porc6 = p.Porc6 ?? 0,
                Precio = p.Precio ?? 0,
                Comentario = p.Coment,
                Preferido = p.Pprecio ?? 0,
                Classif = p.Classif ?? 0,
                EsLocal = esLocal,
                Moneda = p.Monprov == null || !monedas.TryGetValue(p.Monprov.Value, out var sim) ? null : sim,
                Monprov = p.Monprov
            });
        }
        return lista;
    }

    /// <summary>
    /// FromSql with an interpolated string sends codart as a database parameter, not as spliced
    /// text. Rows come back in Numero order.
    /// </summary>
    private static async Task<List<ArticuloABMListaEdicionDTO>> CargarListasAsync(
        SabioDbContext.SabioDbContext db, string codart, decimal iva)
    {
        var filas = await db.Artilis
            .FromSql($"SELECT * FROM artilis WHERE codart = {codart} ORDER BY numero ASC")
            .AsNoTracking()
            .ToListAsync();

        if (filas.Count == 0)
        {
            return new List<ArticuloABMListaEdicionDTO>();
        }

        // Only the parametric names for the list types present are fetched. Tipo is widened to
        // long to compare with Codigo, and the key is narrowed back to int so lookups by f.Tipo
        // match. A type with no name gets an empty string.
        var nombres = await db.Tablas_Parametricas
            .AsNoTracking()
            .Where(t => filas.Select(f => (long)f.Tipo).Contains(t.Codigo))
            .ToDictionaryAsync(t => (int)t.Codigo, t => t.Descripcion);

        return filas.Select(f => new ArticuloABMListaEdicionDTO
        {
            Numero = f.Numero,
            Codigo = f.Tipo,
            Nombre = nombres.GetValueOrDefault(f.Tipo, string.Empty),
            Struti = f.Struti,
            Strbon = f.Strbon,
            Bonifi = f.Bonifi ?? 0,
            Cosrep = f.Cosrep ?? 0,
            Poruti = f.Poruti ?? 0,
            Prelis = f.Prelis ?? 0,
            Iva = iva,
            Vigencia = f.Vigencia
        }).ToList();
    }

    /// <summary>
    /// The result starts with a virtual header row for the article itself (Numero -1, EsCabecera
    /// true), followed by the components in Numero order. Total is the price plus internal tax plus
    /// VAT rounded to two decimals. For example, a price of 100, an internal tax of 5 and VAT of
    /// 21% give 100 + 5 + 21.00 = 126.
    /// </summary>
    private static async Task<List<ArticuloABMComponenteEdicionDTO>> CargarComposicionAsync(SabioDbContext.SabioDbContext db, string codart)
    {
        var filas = await db.Artcom
            .AsNoTracking()
            .Where(c => c.Ppal == codart)
            .OrderBy(c => c.Numero)
            .ToListAsync();

        // An article without components gets an empty list and no header row either.
        if (filas.Count == 0)
        {
            return new List<ArticuloABMComponenteEdicionDTO>();
        }

        var ppal = await db.Articulos.AsNoTracking().FirstOrDefaultAsync(a => a.Codigo == codart);
        // One query fetches the descriptions of both the main article and every component. A code
        // that is not found gets an empty description.
        var desc = await db.Articulos
            .AsNoTracking()
            .Where(a => a.Codigo == codart || filas.Select(f => f.Acom).Contains(a.Codigo))
            .ToDictionaryAsync(a => a.Codigo, a => a.Descri);

        var lista = new List<ArticuloABMComponenteEdicionDTO>();
        // Fila virtual de la cabecera: el precio final incluye impositiva e impuesto interno.
        lista.Add(new ArticuloABMComponenteEdicionDTO
        {
            Numero = -1,
            Codigo = codart,
            Desc = desc.GetValueOrDefault(codart, string.Empty),
            Cosrep = ppal?.Cosrein ?? 0,
            Prelis = ppal?.Prelis ?? 0,
            Total = (ppal?.Prelis ?? 0) + (ppal?.Impint ?? 0)
                + Math.Round((ppal?.Prelis ?? 0) / 100 * (ppal?.Iva ?? 0), 2),
            Iva = ppal?.Iva ?? 0,
            Impint = ppal?.Impint ?? 0,
            EsCabecera = true
        });
        // Component rows take cost from Coscom and price from Precom, with nulls taken as 0, and
        // use the same total formula as the header row.
        lista.AddRange(filas.Select(f => new ArticuloABMComponenteEdicionDTO
        {
            Numero = f.Numero,
            Codigo = f.Acom,
            Desc = desc.GetValueOrDefault(f.Acom, string.Empty),
            Cantidad = f.Cuanto,
            Cosrep = f.Coscom ?? 0,
            Prelis = f.Precom ?? 0,
            Total = (f.Precom ?? 0) + (f.Impint ?? 0) + Math.Round((f.Precom ?? 0) / 100 * (f.Iva ?? 0), 2),
            Iva = f.Iva ?? 0,
            Impint = f.Impint ?? 0,
            EsCabecera = false
        }));
        return lista;
    }

    /// <summary>
    /// Applications are read in Numero order with their type names. The whole vehicle catalog is
    /// also loaded, keyed by Numero. A row gets a Vehiculo description only when correr reports
    /// that its type's parametric description parses, ignoring case, as the Vehiculo enum member.
    /// The catalog is then looked up by Datvehi, with null taken as 0.
    /// </summary>
    private static async Task<List<ArticuloABMAplicacionEdicionDTO>> CargarAplicacionesAsync(SabioDbContext.SabioDbContext db, string codart)
    {
        var filas = await db.Artapl
            .FromSql($"SELECT * FROM artapl WHERE artapl.codigo = {codart} ORDER BY numero ASC")
            .AsNoTracking()
            .ToListAsync();

        if (filas.Count == 0)
        {
            return new List<ArticuloABMAplicacionEdicionDTO>();
        }

        var nombres = await db.Tablas_Parametricas
            .AsNoTracking()
            .Where(t => filas.Select(f => (long?)f.Tipo).Contains(t.Codigo))
            .ToDictionaryAsync(t => (int)t.Codigo, t => t.Descripcion);

        var catalogo = await db.Artvehi
            .AsNoTracking()
            .ToDictionaryAsync(v => v.Numero, v => v.Descripcion);

        return filas.Select(f => new ArticuloABMAplicacionEdicionDTO
        {
            Numero = f.Numero,
            Tipo = f.Tipo ?? 0,
            Arttip = f.Arttip,
            Tipnombre = f.Tipo == null ? null : nombres.GetValueOrDefault(f.Tipo.Value),
            Datvehi = CodigoAlf(f.Datvehi),
            Datextra = CodigoAlf(f.Datextra),
            Catalogo = CodigoAlf(f.Catalogo),
            Vehiculo = correr(nombres, f.Tipo) == (int)AuxiliarNombres.Vehiculo
                ? catalogo.GetValueOrDefault(f.Datvehi ?? 0)
                : null
        }).ToList();
    }

    /// <summary>
    /// Family links are read in Numero order, and their names are fetched only for the family
    /// numbers used. A family with no row gets an empty name.
    /// </summary>
    private static async Task<List<ArticuloABMFamiliaEdicionDTO>> CargarFamiliasAsync(SabioDbContext.SabioDbContext db, string codart)
    {
        var filas = await db.ArticuloXFamilias
            .AsNoTracking()
            .Where(x => x.Codigo == codart)
            .OrderBy(x => x.Numero)
            .ToListAsync();

        if (filas.Count == 0)
        {
            return new List<ArticuloABMFamiliaEdicionDTO>();
        }

        var nombres = await db.Familias
            .AsNoTracking()
            .Where(f => filas.Select(x => x.Codfam).Contains(f.Numero))
            .ToDictionaryAsync(f => f.Numero, f => f.Nombre);

        return filas.Select(f => new ArticuloABMFamiliaEdicionDTO
        {
            Numero = f.Numero,
            Codigo = f.Codfam,
            Nombre = nombres.GetValueOrDefault(f.Codfam, string.Empty)
        }).ToList();
    }

    /// <summary>
    /// Suggestions are the used values that are not yet options, sorted ignoring case and capped at
    /// TopeSugerenciasPorAtributo. For example, with the option "Rojo" and used values "Rojo",
    /// "Azul" and " Azul ", the single-value path trims the values and returns ["Azul"].
    /// </summary>
    private static List<string> SugerenciasDeTexto(
        IEnumerable<string> usados, List<ArticuloABMOpcionDTO> opciones, bool multiple)
    {
        // Un atributo múltiple guarda varios valores en la misma celda: se sugiere cada uno por separado.
        var valores = multiple ? usados.SelectMany(AtributoEtiquetas.Separar) : usados.Select(v => v.Trim());
        var yaOpcion = opciones.Select(o => AtributoEtiquetas.Normalizar(o.Nombre)).ToHashSet();
        // HashSet.Add returns false for a normalized value that is already present. One set
        // therefore drops values that match an existing option and values that repeat earlier
        // ones.
        return valores.Where(v => v.Length > 0 && yaOpcion.Add(AtributoEtiquetas.Normalizar(v)))
            .OrderBy(v => v, StringComparer.CurrentCultureIgnoreCase)
            .Take(TopeSugerenciasPorAtributo)
            .ToList();
    }

    // Empresas (alias) cuyo catálogo ya tiene el tipo de atributo combo.
    private static readonly ConcurrentDictionary<string, bool> _tipoComboRevisado = new();

    // Tipos de aplicación con nombre auxiliar propio: el nombre paramétrico del tipo dice cuál es.
    private enum AuxiliarNombres { Ninguno = 0, Vehiculo = 1 }

    // El nombre auxiliar de un tipo de aplicación, por su descripción en TABLAS_PARAMETRICAS.
    private static int correr(Dictionary<int, string> nombres, int? tipo) =>
        tipo != null && nombres.TryGetValue(tipo.Value, out var nombre)
            && Enum.TryParse<AuxiliarNombres>((nombre ?? string.Empty).Trim(), true, out var auxiliar)
            ? (int)auxiliar : (int)AuxiliarNombres.Ninguno;

    // Un código numérico de la aplicación como texto; sin código (null o 0), vacío.
    private static string CodigoAlf(int? codigo) => codigo is null or 0 ? string.Empty : codigo.Value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// The alias is marked as checked only after the lookup, and any insert, succeed. A failure
    /// leaves it unmarked, so the next record that opens repeats the check.
    /// </summary>
    private static async Task AsegurarTipoComboAsync(SabioDbContext.SabioDbContext db, string alias)
    {
        if (_tipoComboRevisado.ContainsKey(alias))
        {
            return;   // una vez por proceso basta
        }

        try
        {
            var existe = await db.Atributos_Tipos.AsNoTracking()
                .AnyAsync(t => t.Numero == TipoAtributoCombo);
            if (!existe)
            {
                db.Atributos_Tipos.Add(new Atributos_TiposModel
                {
                    Numero = TipoAtributoCombo,
                    Nombre = "ComboBox"
                });
                // The record's earlier queries are no-tracking, so this save writes only the new
                // type row.
                await db.SaveChangesAsync();
            }
            _tipoComboRevisado[alias] = true;
        }
        catch (Exception ex)
        {
            // No se cachea para reintentar al abrir otra ficha.
            MyLogger.logger.Warning(ex, "ABM artículos: no se pudo dar de alta el tipo de atributo combo en {Alias}", alias);
        }
    }

    /// <summary>
    /// The search returns an empty list, with no error detail, both when there is no alias and when
    /// the query fails. It matches the exact code or any description containing the text, ordered
    /// by code and limited to take rows.
    /// </summary>
    public async Task<List<ArticuloABMBusquedaItemDTO>> BuscarArticulosAsync(string texto, int take = 30)
    {
        var alias = TryGetAlias();
        if (string.IsNullOrEmpty(alias))
        {
            return new List<ArticuloABMBusquedaItemDTO>();
        }

        // The {0}, {1} and {2} placeholders become database parameters through FromSqlRaw.
        // COALESCE turns a missing inventa row into deposit 0, so only articles with an inventa
        // row for deposit 1 are returned.
        var sql = "SELECT articulos.codigo, articulos.\"desc\", articulos.prelis, articulos.cosrep, " +
                  "articulos.iva, articulos.tippro, articulos.cantbult, articulos.esbulto, " +
                  "inventa.deposito, inventa.lugar, articulos.marca, articulos.modelo, articulos.subrub, " +
                  "subrubros.rubro " +
                  "FROM articulos LEFT JOIN inventa ON articulos.codigo = inventa.codart " +
                  "LEFT JOIN subrubros ON articulos.subrub = subrubros.numero " +
                  "WHERE (articulos.codigo = {0} OR articulos.desc LIKE {1}) " +
                  "AND COALESCE(inventa.deposito, 0) = 1 " +
                  "ORDER BY 1 LIMIT {2}";

        try
        {
            using var db = _dbFactory.CreateDbContext(alias);
            var filas = await db.BuscarArticulosInventa
                .FromSqlRaw(sql, texto, $"%{texto}%", take)
                .AsNoTracking()
                .ToListAsync();

            // Null numeric columns become 0, except Esbulto, which becomes -1, and Tippro, which
            // takes its type's default.
            return filas.Select(f => new ArticuloABMBusquedaItemDTO
            {
                Codigo = f.Codigo,
                Desc = f.Desc,
                Prelis = f.Prelis ?? 0,
                Cosrep = f.Cosrep ?? 0,
                Iva = f.Iva ?? 0,
                Tippro = f.Tippro.GetValueOrDefault(),
                Cantbult = f.Cantbult ?? 0,
                Esbulto = f.Esbulto ?? (short)-1,
                Marca = f.Marca,
                Modelo = f.Modelo,
                Subrub = f.Subrub,
                Rubro = f.Rubro ?? 0,
                Lugar = f.Lugar
            }).ToList();
        }
        catch (Exception ex)
        {
            MyLogger.logger.Error(ex, "ArticulosAbmService.BuscarArticulosAsync");
            return new List<ArticuloABMBusquedaItemDTO>();
        }
    }

    /// <summary>
    /// There are four modes. FijarTotal derives the list price back from the total. With neither
    /// FijarTotal nor FijarLista, the calculation runs forward from cost. FijarLista with
    /// FijarCosto keeps cost and list price and derives the markup. FijarLista alone derives the
    /// cost from the list price and the percentage strings. The Strbon and Struti strings hold
    /// "+"-separated percentages.
    /// </summary>
    public ArticuloABMCalculoPreciosResponseDTO CalcularPrecios(ArticuloABMCalculoPreciosRequestDTO r)
    {
        var cosRep = r.Cosrep;
        var strBon = r.Strbon ?? string.Empty;
        var strUti = r.Struti ?? string.Empty;
        var iva = r.Iva;

        decimal porBon = 0, valBon = 0, porUti = 0, valUti = 0, costoReal = 0, ivaValor = 0, impuValor = 0;
        var prelis = r.Prelis;
        var impint = r.Impint;
        var total = r.Total;

        var cosRepAux = cosRep;
        decimal valBonBase = 0;
        if (!r.FijarTotal)
        {
            if (!r.FijarLista)
            {
                if (cosRep > 0)
                {
                    // As a forward example, take cost 100, Strbon "10+5", Struti "30" and VAT 21.
                    // The discount is 10 + 4.5 = 14.5, so the real cost is 85.5. The list price is
                    // 85.5 × 1.3 = 111.15, VAT is 23.3415 and the total is 134.4915.
                    AplicarBonificacion(cosRep, strBon, ref porBon, ref valBon, ref cosRepAux);
                    costoReal = cosRepAux;
                    AplicarUtilidad(strUti, ref porUti, ref valUti, ref cosRepAux);
                    prelis = cosRepAux;
                    ivaValor = Math.Round(iva * prelis / 100, 4);
                    if (impint > 0)
                    {
                        // Internal tax is charged on the discounted cost, not on the list price.
                        // With a discounted cost of 85.5 and an internal tax of 4%, the amount is
                        // 3.42.
                        impuValor = Math.Round((cosRep - valBon) / 100 * impint, 4);
                    }
                    total = prelis + ivaValor + impuValor;
                }
                else
                {
                    // A cost of zero or less zeroes every amount, including the list price. The
                    // discount and markup strings are still echoed back unchanged.
                    total = porBon = valBon = porUti = valUti = costoReal = ivaValor = impuValor = prelis = 0;
                }
            }
            else if (r.FijarCosto)
            {
                // As an example of this mode, take cost 100, Bonifi 10 and list price 120. The
                // discount base is 10, so the markup is (120 / 90 − 1) × 100 = 33.333333. VAT at
                // 21% is 25.2 and the total is 145.2. A cost of 0 gives a markup of 0 instead of a
                // division.
                porBon = r.Bonifi;
                valBonBase = Math.Round(cosRep / 100 * porBon, 4);
                porUti = cosRep != 0 ? Math.Round((prelis / (cosRep - valBonBase) - 1) * 100, 6) : 0;
                strUti = porUti.ToString(CultureInfo.InvariantCulture);
                ivaValor = Math.Round(prelis / 100 * iva, 4);
                impuValor = Math.Round((cosRep - valBonBase) / 100 * impint, 4);
                costoReal = cosRep - valBonBase;
                total = prelis + ivaValor + impuValor;
            }
            else
            {
                // The strings yield equivalent single percentages, computed against the request's
                // cost, and the cost is then recomputed from the list price. For example, cost
                // 100, Struti "30", Strbon "10" and list price 130 give a cost of 130 / 1.3 / 0.9
                // = 111.1111. With a request cost of 0, the markup stays 0.
                if (!string.IsNullOrEmpty(strBon)) AplicarBonificacion(cosRep, strBon, ref porBon, ref valBon, ref cosRepAux);
                if (!string.IsNullOrEmpty(strUti)) AplicarUtilidad(strUti, ref porUti, ref valUti, ref cosRepAux);
                cosRep = Math.Round(prelis / (1 + porUti / 100) / (1 - porBon / 100), 4);
                valBonBase = Math.Round(cosRep / 100 * porBon, 4);
                costoReal = cosRep - valBonBase;
                ivaValor = Math.Round(prelis / 100 * iva, 4);
                impuValor = Math.Round((cosRep - valBonBase) / 100 * impint, 4);
                total = prelis + ivaValor + impuValor;
            }
        }
        else
        {
            // As an example, take total 121, VAT 21, internal tax 0, cost 80 and Bonifi 0. The
            // list price is 121 / 1.21 = 100, VAT is 21 and the markup is (100 / 80 − 1) × 100 =
            // 25, which is returned both as a number and, rounded to four places, as text.
            porBon = r.Bonifi;
            valBon = Math.Round(cosRep / 100 * porBon, 4);
            impuValor = Math.Round((cosRep - valBon) / 100 * impint, 4);
            prelis = Math.Round((total - impuValor) / (1 + iva / 100), 4);
            ivaValor = Math.Round(prelis / 100 * iva, 4);
            costoReal = cosRep - valBon;
            if (cosRep != 0)
            {
                porUti = Math.Round((prelis / (cosRep - valBon) - 1) * 100, 6);
                strUti = Math.Round((prelis / (cosRep - valBon) - 1) * 100, 4).ToString(CultureInfo.InvariantCulture);
            }
        }

        return new ArticuloABMCalculoPreciosResponseDTO
        {
            Cosrep = cosRep,
            Strbon = strBon,
            Bonifi = porBon,
            ValorBonificacion = valBon,
            CostoReal = costoReal,
            Struti = strUti,
            Poruti = porUti,
            Prelis = prelis,
            Iva = iva,
            ValorIva = ivaValor,
            Impint = impint,
            ValorImpuestoInterno = impuValor,
            Total = Math.Round(total, 4)
        };
    }

    /// <summary>
    /// Discounts cascade, each one applied to the amount left after the previous ones. porBon is
    /// the equivalent single percentage over the original cost: "10+5" on 100 takes 10, then 4.5,
    /// for 14.5%. valBon is added to the caller's value, and pieces that fail to parse count as 0.
    /// </summary>
    private static void AplicarBonificacion(decimal cosRep, string strBon, ref decimal porBon, ref decimal valBon, ref decimal subTot)
    {
        if (string.IsNullOrEmpty(strBon))
        {
            return;
        }
        foreach (var pieza in strBon.Split('+'))
        {
            var por = ParseDecimalLegacy(pieza);
            var v = Math.Round(por * subTot / 100, 4);
            subTot -= v;
            valBon += v;
        }
        porBon = cosRep != 0 ? Math.Round(valBon * 100 / cosRep, 4) : 0;
    }

    /// <summary>
    /// Markups compound by multiplication, and porUti is the equivalent single percentage, left
    /// unrounded. For example, "20+10" on 100 gives 120 and then 132, so valUti is 32 and porUti is
    /// 32. A subtotal of 0 leaves porUti unchanged.
    /// </summary>
    private static void AplicarUtilidad(string strUti, ref decimal porUti, ref decimal valUti, ref decimal subTot)
    {
        if (string.IsNullOrEmpty(strUti))
        {
            return;
        }
        var subAux = subTot;
        foreach (var pieza in strUti.Split('+'))
        {
            var por = ParseDecimalLegacy(pieza);
            subTot *= 1 + por / 100;
        }
        valUti = subTot - subAux;
        if (subAux != 0)
        {
            porUti = (subTot / subAux - 1) * 100;
        }
    }

    /// <summary>
    /// A comma is taken as the decimal point, so "12,5" parses as 12.5. Blank or unparseable text
    /// gives 0.
    /// </summary>
    private static decimal ParseDecimalLegacy(string texto)
    {
        if (string.IsNullOrWhiteSpace(texto)) return 0;
        var normalizado = texto.Trim().Replace(',', '.');
        return decimal.TryParse(normalizado, NumberStyles.Any, CultureInfo.InvariantCulture, out var n) ? n : 0;
    }

    /// <summary>
    /// The result is null when there is no HttpContext, no user or no "Alias" claim, and it is
    /// lowercased otherwise.
    /// </summary>
    private string? TryGetAlias()
    {
        return _contextAccessor.HttpContext?.User?.Claims
            .FirstOrDefault(c => c.Type == "Alias")?.Value?.ToLowerInvariant();
    }

    private short TryGetUsuari()
    {
        // A missing claim, non-numeric text or a value outside the short range, such as "40000",
        // all give 0.
        var raw = _contextAccessor.HttpContext?.User?.Claims.FirstOrDefault(c => c.Type == "UserId")?.Value;
        return short.TryParse(raw, out var n) ? n : (short)0;
    }

    private string UsuarioNombre()
    {
        return _contextAccessor.HttpContext?.User?.Identity?.Name ?? string.Empty;
    }

    // Contexto = caso de uso del header usecase-codigo; sin header cae a ABMARTICU.
    private string ResolverUseCase(string? useCaseCodigo)
    {
        // An explicit argument wins after trimming. Otherwise the header's use case is used, and
        // with no header the result is UseCasePorDefecto.
        if (!string.IsNullOrWhiteSpace(useCaseCodigo))
        {
            return useCaseCodigo!.Trim();
        }
        var ctx = UseCaseHeaderReader.GetUseCaseContextCode(_contextAccessor.HttpContext);
        return string.IsNullOrWhiteSpace(ctx) ? UseCasePorDefecto : ctx!.Trim();
    }

    // El permiso se deriva del caso de uso del contexto; el que manda el cliente se honra solo si lo
    // deriva alguno de los casos de uso del formulario de artículos.
    private async Task<string> ResolverPermisoAsync(string alias, string prefijo, string? useCaseCodigoCliente)
    {
        // The context is always resolved from the header or the default, never from the client's
        // argument. loMandaElPortal requires the client code to start with the prefix and to be
        // longer than it. When the client sends nothing usable and the context is the default, the
        // permission is derived without a query.
        var contexto = ResolverUseCase(null).ToUpperInvariant();
        var cliente = (useCaseCodigoCliente ?? string.Empty).Trim().ToUpperInvariant();

        var loMandaElPortal = cliente.Length > prefijo.Length && cliente.StartsWith(prefijo, StringComparison.Ordinal);
        if (!loMandaElPortal && contexto == UseCasePorDefecto)
        {
            return DerivarPermisoLegacy(prefijo, UseCasePorDefecto);
        }

        using var db = _dbFactory.CreateDbContext(alias);

        // The use cases of the articles form are matched case-insensitively on Formul. A context
        // that is not among them falls back to the default before the permission is derived.
        var codigos = await db.Usecase.AsNoTracking()
            .Where(u => u.Formul != null && u.Formul.ToUpper() == FormularioArticulos)
            .Select(u => u.Codigo)
            .ToListAsync();

        var delFormulario = codigos.Select(c => (c ?? string.Empty).Trim().ToUpperInvariant()).ToList();

        var decision = DerivarPermisoLegacy(prefijo,
            delFormulario.Contains(contexto) ? contexto : UseCasePorDefecto);

        if (!loMandaElPortal || cliente == decision)
        {
            return decision;
        }

        // A client permission that differs from the decision is accepted only when some use case
        // of the form derives exactly that permission. Otherwise the decision stands.
        return delFormulario.Any(uc => DerivarPermisoLegacy(prefijo, uc) == cliente)
            ? cliente
            : decision;
    }

    // Prefijo del permiso más hasta seis letras del caso de uso, desde la cuarta.
    private static string DerivarPermisoLegacy(string prefijo, string useCase)
    {
        // The permission takes up to six characters starting at index 3. With prefix "P", use case
        // "ABMARTICU" gives "PARTICU", while a use case of three characters or fewer gives the
        // prefix alone.
        var codigo = useCase.Trim();
        var codigoFormulario = codigo.Length > 3
            ? codigo.Substring(3, Math.Min(6, codigo.Length - 3))
            : string.Empty;
        return (prefijo + codigoFormulario).Trim();
    }

    // El bloqueo del artículo es un parámetro de instalación (BLOQARTICU).
    private async Task<(long Desde, long Hasta, string Clave, List<int> RubrosBloqueados)> LeerBloqueoAsync(string alias)
    {
        // Without the BLOQARTICU parameter, the range is 0 to 0 with an empty key and no rubros.
        // Texto2 is split on commas, and entries that are non-numeric or 0 are dropped, so "3,
        // x,0,7" gives [3, 7].
        var parametros = await _sistemaConfig.GetParametrosAsync(alias);
        if (!parametros.TryGetValue("BLOQARTICU", out var p))
        {
            return (0, 0, string.Empty, new List<int>());
        }

        var perfilesBase = (p.Texto2 ?? string.Empty).Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            .Select(t => int.TryParse(t, out var n) ? n : 0)
            .Where(n => n != 0)
            .ToList();

        return (
            (long)(p.Numer1 ?? 0),
            (long)(p.Numer2 ?? 0),
            (p.Texto1 ?? string.Empty).Trim(),
            perfilesBase);
    }

    // Val() de VB6: toma el número entero del comienzo del texto y devuelve 0 cuando no hay número.
    private static long ValLegacy(string? texto)
    {
        // The result is the leading integer after trimming, with an optional sign only in first
        // position. For example, "-12abc" gives -12, "3.9" gives 3 and "1-2" gives 1, while "abc",
        // a lone "+" or a number beyond the long range gives 0.
        if (string.IsNullOrWhiteSpace(texto)) return 0;

        var digitos = new System.Text.StringBuilder();
        var valor = texto.Trim();
        for (var i = 0; i < valor.Length; i++)
        {
            var c = valor[i];
            if (char.IsDigit(c) || (digitos.Length == 0 && (c == '-' || c == '+')))
            {
                digitos.Append(c);
                continue;
            }
            if (c == '.')
            {
                // Los decimales se descartan.
                break;
            }
            // Coma, letra, espacio interior u otro signo fuera de cabeza: corta el número.
            break;
        }

        return long.TryParse(digitos.ToString(), out var n) ? n : 0;
    }

    private Task InvalidarListadoAsync(string alias)
    {
        // Every cached key that starts with this alias's prefix is removed, and other companies'
        // entries are left untouched.
        return _cache.RemoveByPrefixAsync($"articulos_abm:{alias}:");
    }
}
