using Microsoft.EntityFrameworkCore;
using QuataTia.DTOs.Articulos;
using SabioAPI.Services.Domain;

namespace SistemaSabio.BLL
{
    /// <summary>
    /// Lo que el catálogo sabe del que consulta: su cuenta y tipo de usuario y cómo se le muestran
    /// las monedas (parame del caso de uso Catalogo).
    /// </summary>
    public class UserInfoCatalogoHttp
    {
        public int Numint { get; set; }
        public decimal DtoXPago { get; set; }
        public int PreferenciaPrecio { get; set; }
        public int TipoUsuarioValor { get; set; }
        public bool BanderaVerPreciosEnPesos { get; set; }
        public bool ExisteVariablePreciosEnDolares { get; set; }
    }

    /// <summary>Los importes de lista de un artículo que el precio público toma por código.</summary>
    public class GrupoPorCodigo
    {
        public decimal Prelis { get; set; }
        public decimal Iva { get; set; }
        public decimal Bonifi { get; set; }
    }

    /// <summary>Precios del catálogo para el ABM de artículos y la web pública.</summary>
    public static class BLLCatalogo
    {
        /// <summary>Una fila de precio del catálogo público.</summary>
        public class Base2000Dto
        {
            public string Codart { get; set; } = string.Empty;
            public string Descri { get; set; } = string.Empty;
            public string Nomrub { get; set; } = string.Empty;
            public decimal Precio { get; set; }
            public decimal Cosrep { get; set; }
            public decimal PreivaMlse { get; set; }
            public decimal Siva { get; set; }
            public decimal Bonifi { get; set; }
            public decimal Impint { get; set; }
            public decimal Poruti { get; set; }
            public decimal Iva { get; set; }
            public string Tpromo { get; set; } = string.Empty;
            public short Moneda { get; set; }
        }

        /// <summary>
        /// Los precios del artículo para el ABM: el de lista con su IVA, el costo, y el precio vigente en
        /// cada lista de precios (el último con vigencia hasta hoy).
        /// </summary>
        public static async Task<ArticuloABMPreciosDTO> ObtenerPreciosAbmAsync(SabioDbContext.SabioDbContext db,
            IQueryable<DatosBasePrecio> baseBlk, UserInfoCatalogoHttp userInfo)
        {
            var b = await baseBlk.FirstOrDefaultAsync();
            if (b == null)
                return new ArticuloABMPreciosDTO { Listas = new NomtasPreciosArticuloModel() };

            var hoy = DateTime.Now;
            var filas = await db.Precios_X_Listapre.AsNoTracking()
                .Where(p => p.Codart == b.Codart && p.Fecvig <= hoy)
                .Join(db.Listaprecios.AsNoTracking(), p => p.Lista, l => l.Numero,
                    (p, l) => new { p.Lista, l.Descri, p.Precio, p.Fecvig })
                .ToListAsync();

            return new ArticuloABMPreciosDTO
            {
                PRECIO = b.Prelis,
                PRECIO_ORIGINAL = b.Prelis,
                COSTO = b.Cosrep,
                CODIVA = b.Iva,
                IMPIVA = Math.Round(b.Prelis * b.Iva / 100, 2),
                IMPINT = b.Impint.ToString(System.Globalization.CultureInfo.InvariantCulture),
                BONIFICABLE = b.Bonifi,
                COSID_MON = b.Moneda.ToString(),
                Listas = new NomtasPreciosArticuloModel
                {
                    Precios = filas.GroupBy(f => f.Lista)
                        .Select(g => g.OrderByDescending(f => f.Fecvig).First())
                        .OrderBy(f => f.Lista)
                        .Select(f => new NomtasPrecioArticuloDTO { Lista = f.Lista, Nombre = f.Descri ?? string.Empty, Precio = f.Precio ?? 0, Fecvig = f.Fecvig })
                        .ToList()
                }
            };
        }

        /// <summary>
        /// El precio público de la fila: el de lista del grupo bonificado, sin IVA (Siva) y con IVA
        /// (PreivaMlse), en la moneda que la fila ya trae.
        /// </summary>
        public static Base2000Dto TraerStockPublico(Base2000Dto fila, UserInfoCatalogoHttp userInfo, GrupoPorCodigo grupo)
        {
            var siva = Math.Round(grupo.Prelis * (1 - grupo.Bonifi / 100), 2);
            return new Base2000Dto
            {
                Codart = fila.Codart, Descri = fila.Descri, Nomrub = fila.Nomrub, Precio = fila.Precio,
                Cosrep = fila.Cosrep, Bonifi = fila.Bonifi, Impint = fila.Impint, Poruti = fila.Poruti, Iva = fila.Iva,
                Tpromo = fila.Tpromo, Moneda = fila.Moneda,
                Siva = siva,
                PreivaMlse = Math.Round(siva * (1 + grupo.Iva / 100) + fila.Impint, 2)
            };
        }
    }

    /// <summary>Valores de precio del catálogo según la columna de precio fijada para el catálogo.</summary>
    public static class PaginationCore
    {
        /// <summary>
        /// Pone en Prelis la columna de precio <paramref name="idPrecio"/> (1 costo, 2 lista, 3 lista
        /// bonificada, 4 lista con IVA); 0 u otro valor deja la fila como viene.
        /// </summary>
        public static Task<List<DatosBasePrecio>> AplicarValoresEspecialesPrecio(IEnumerable<DatosBasePrecio> bloque, int idPrecio,
            UserInfoCatalogoHttp userInfo)
        {
            var filas = bloque.Select(b => new DatosBasePrecio
            {
                Codart = b.Codart, Cosrep = b.Cosrep, Poruti = b.Poruti, Iva = b.Iva, Bonifi = b.Bonifi, Impint = b.Impint, Moneda = b.Moneda,
                Prelis = idPrecio switch
                {
                    1 => b.Cosrep,
                    3 => Math.Round(b.Prelis * (1 - b.Bonifi / 100), 5),
                    4 => Math.Round(b.Prelis * (1 + b.Iva / 100), 5),
                    _ => b.Prelis
                }
            }).ToList();
            return Task.FromResult(filas);
        }
    }
}
