/*
 * Reads one article by its code and projects it into a general-data DTO in a single database
 * query, resolving each related name (subrubro, rubro, modelo, marca, product type, location,
 * profile, unit, presentation) through a correlated subquery on that article's foreign-key values.
 * A missing related row becomes an empty string, and a missing article becomes an empty DTO.
 */
using Microsoft.Extensions.Caching.Memory;
using Microsoft.EntityFrameworkCore;
using SabioAPI.Interfaces;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.Stock;
using SabioDbContext;

namespace SabioAPI.Services
{
    public partial class ArticulosService : ServiceErrorBase, IArticulosService
    {
        /// <summary>
        /// Takes the context from the caller and does not dispose it.
        /// </summary>
        private async Task<ArticuloABMDatosGeneralesDTO> ObtenerPorCodigoAsync(string codart, SabioDbContext.SabioDbContext db)
        {
            // Runs as one untracked, read-only query and takes the first matching row, or null
            // when no article has this code.
            ArticuloABMDatosGeneralesDTO response = await (
                from a in db.Articulos.AsNoTracking()
                where a.Codigo == codart
                select new ArticuloABMDatosGeneralesDTO
                {
                    // Null text becomes "" and each flag is compared with true, so a null flag
                    // reads as false: a null Muestk gives MueveStock false.
                    Obsolmedornes         = a.Observ   ?? "",
                    MueveStock            = a.Muestk  == true,
                    EsCompuesto           = a.Escomp  == true,
                    ConNumeroSerie        = a.Conser  == true,
                    ConLoteVencimiento    = a.Conlote == true,
                    CalculaCantidad       = a.Calcan  == true,
                    OcultaEnLista         = a.Muelis  == true,

                    SubrubroNombre = (from s in db.Subrubros_Art
                                      where s.Numero == (int)a.Subrub
                                      select s.Nombre).FirstOrDefault() ?? "",
                    RubroNombre = (from s in db.Subrubros_Art
                                   join r in db.Rubros_Art on s.Rubro equals r.Numero
                                   where s.Numero == (int)a.Subrub
                                   select r.Nombre).FirstOrDefault() ?? "",

                    ModeloNombre = (from m in db.Modelo
                                    where m.Numero == a.Modelo
                                    select m.Nombre).FirstOrDefault() ?? "",

                    MarcaNombre = (from m in db.Modelo
                                   join ma in db.Marca on m.Marca equals ma.Numero
                                   where m.Numero == a.Modelo
                                   select ma.Nombre).FirstOrDefault() ?? "",

                    TipoProductoNombre = db.Tipo_Producto
                        .Where(t => t.Numero == (int)a.Tippro)
                        .Select(t => t.Nombre).FirstOrDefault() ?? "",

                    UbicacionNombre = db.Ubicaciones_Art
                        .Where(u => u.Numero == a.Ubicac)
                        .Select(u => u.Nombre).FirstOrDefault() ?? "",

                    PerfilNombre = db.Perfiles
                        .Where(p => p.Numero == (int)a.Perfil)
                        .Select(p => p.Nombre).FirstOrDefault() ?? "",

                    UnidadMedidaNombre = db.Unidades
                        .Where(u => u.Numero == (int)a.Unidad)
                        .Select(u => u.Nombre).FirstOrDefault() ?? "",

                    PresentacionNombre = db.Presentaciones
                        .Where(p => p.Numero == (int)a.Presen)
                        .Select(p => p.Nombre).FirstOrDefault() ?? "",

                    CantidadPorPresentacion = a.Cantid,
                    CodigoProveedor         = a.Codpro,
                    CodigoPack1             = a.Nropack1,
                    CodigoPack2             = a.Nropack2,
                    CodigoPack3             = a.Nropack3,
                    CantidadPack1           = a.Cantxpack1,
                    CantidadPack2           = a.Cantxpack2,
                    CantidadPack3           = a.Cantxpack3,
                    GarantiaProveedorMeses  = a.Gtacom,
                    GarantiaClienteMeses    = a.Gtavta
                })
                .FirstOrDefaultAsync();

            // An unknown code yields a default-constructed DTO instead of null, so callers get no
            // error and must tell "not found" apart from real data by its contents.
            return response ?? new ArticuloABMDatosGeneralesDTO();
        }
    }
}
