/*
 * Reads one article's data from a SQL Server database through the EF Core context passed to each
 * method. That data covers its catalogue record, prices and costs, price-list codes, supplier
 * discounts and stock per deposit. Most reads are raw SQL strings run with SqlQueryRaw, whose {0}
 * and {1} placeholders are filled as parameters from the method arguments, and the rows map onto
 * DTOs by column name. The methods keep no state between calls and can be called in any order.
 * Inside ObtenerPreciosAsync, the first query must succeed before the price-list query, which
 * needs its sector. The internal row classes at the end only declare column shapes.
 */
using SabioAPI.Interfaces;
using SabioAPI.Services.Domain;
using CsvHelper;
using CsvHelper.Configuration;
using Comunes.Models;
using Comunes.Models.Stock;
using Microsoft.EntityFrameworkCore;
using SabioDbContext;
using System.Buffers;
using System.Data;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using QuataTia.DTOs.Articulos;

namespace SabioAPI.Services;

public partial class ArticulosService : ServiceErrorBase, IArticulosService
{
    /// <summary>
    /// Builds the general data of one article in one sector in three round trips: the catalogue
    /// row, a count of provision rows for ESPADRE, and a discounted cost sum for COSTO. When the
    /// first query finds nothing it returns null and the other two queries never run.
    /// </summary>
    public async Task<ArticuloABMDatosGeneralesDTO> ObtenerDatosGeneralesAsync(string codart, short sector, SabioDbContext.SabioDbContext db)
    {




        // The INNER JOIN to PVTAS drops any article whose U_PRIPLA has no PVTAS row, so such an
        // article yields null. BARRAS groups ANALISIS rows with NINFO 22 by article and
        // NUMERO_MARCA, so two NUMERO_MARCA values or two MARCAS_PROV matches give two result
        // rows, and no ORDER BY decides which one is returned.
        string sql = @"
            SELECT 
                ARTICULOS.CODART,
                ARTICULOS.DESART,
                ARTICULOS.COMENTA,
                ARTICULOS.TASAIVA,
                ARTICULOS.ACTIVO,
                ARTICULOS.U_USRALT,
                ARTICULOS.INACTI,
                ARTICULOS.ITEM,
                PVTAS.DESCRIP AS MARCA,
                PVTAS.ID_PVTA,
                BARRAS.CODIGOQR AS CODBARRA,
                BARRAS.NUMERO_MARCA,
                BARRAS.MULT_PUB_NOVEDAD,
                BARRAS.MULT_PUB_PROM,
                BARRAS.PERFORMANCE,
                BARRAS.OFERTA,
                BARRAS.CUSTOMER,
                BARRAS.NEW,
                SYSGEN_CDU_PviEqu.DESCRIPCION AS VISIBILIDAD,
                MARCAS_PROV.DESCRIPCIO AS NOMBRE1,
                CAST(0 AS bit) AS ESPADRE,
                CAST(0 AS decimal) AS COSTO
            FROM ARTICULOS
            INNER JOIN PVTAS 
                ON ARTICULOS.U_PRIPLA = PVTAS.ID_PVTA
            LEFT JOIN (
                SELECT 
                    ANALISIS.CODART,
                    ANALISIS.NUMERO_MARCA AS NUMERO_MARCA,
                    MAX(ANALISIS.SOL_FOTOS)  AS SOL_FOTOS,
                    MAX(ANALISIS.SOL_FICHA)  AS SOL_FICHA,
                    MAX(ANALISIS.ACTUALIZAR) AS ACTUALIZAR,
	                MAX(COALESCE(ANALISIS.MULT_PUB_NOVEDAD, 0)) AS MULT_PUB_NOVEDAD,
	                MAX(COALESCE(ANALISIS.MULT_PUB_PROM, 0)) AS MULT_PUB_PROM,
                    MAX(ANALISIS.CODIGOQR) AS CODIGOQR,
                    MAX(ANALISIS.PERFORMANCE) AS PERFORMANCE,
                    MAX(ANALISIS.OFERTA)      AS OFERTA,
                    MAX(ANALISIS.CUSTOMER)    AS CUSTOMER,
                    MAX(ANALISIS.NEW)         AS NEW
                FROM ANALISIS
                WHERE ANALISIS.NINFO = 22
                  AND ANALISIS.CODART = {0}
                GROUP BY ANALISIS.CODART, ANALISIS.NUMERO_MARCA
            ) BARRAS 
                ON BARRAS.CODART = ARTICULOS.CODART
            LEFT JOIN (
                SELECT 
	                SYSGEN_CDU_PviEqu.COD_BARRA,
	                SYSGEN_CDU_PviEqu.NUMERO_GRUPO,
	                SYSGEN_CDU_PviEqu.COD_PVI,
	                SYSGEN_CDU_PviEqu.COD_ALT,
	                SYSGEN_CDU_PviEqu.DESCRIPCION,
	                SYSGEN_CDU_PviEqu.ESTADO
                FROM SYSGEN_CDU_PviEqu
                WHERE  SYSGEN_CDU_PviEqu.ESTADO='S'
            ) SYSGEN_CDU_PviEqu
                ON SYSGEN_CDU_PviEqu.COD_PVI = ARTICULOS.ARTICULO_TIPO
            LEFT JOIN (
                SELECT
	                ARTICULOS_PROVISION.CODART,
                    AGRUPACIONES.DESCRIPCIO,
                    AGRUPACIONES_BARRAS.CODIGOPACK
                FROM ARTICULOS_PROVISION
                INNER JOIN ARTICULOS
                    ON ARTICULOS.CODART = ARTICULOS_PROVISION.CODART
                INNER JOIN AGRUPACIONES_BARRAS
                    ON AGRUPACIONES_BARRAS.CODIGODESCRIPCION = ARTICULOS.CODIGOQR
                INNER JOIN AGRUPACIONES
                    ON AGRUPACIONES.CODIGO = AGRUPACIONES_BARRAS.CODIGOPACK
            ) MARCAS_PROV
                ON MARCAS_PROV.CODART = ARTICULOS.CODART
            WHERE ARTICULOS.U_SECTORIGA = {1}
              AND ARTICULOS.CODART = {0}
        ";
        // FirstOrDefaultAsync is composed over the raw SQL, so only one row is materialized, and
        // it is null when the WHERE on sector and code matches nothing.
        var datos = await db.Database
            .SqlQueryRaw<ArticuloABMDatosGeneralesDTO>(
                sql, 
                codart, sector)
            .FirstOrDefaultAsync();
        // The cost and parent queries below are only worth running for an article that exists in
        // this sector.
        if (datos == null)
            return null!;

        string sql2 = @"
            SELECT COUNT(*) AS Value
            FROM ARTICULOS_PROVISION 
            WHERE CODART = {0}
        ";
        bool esPadre;
        // A scalar SqlQueryRaw reads the column named Value, which is why the count is aliased
        // that way. With 2 provision rows ESPADRE becomes true, and with 0 it stays false.
        var cantidad = await db.Database.SqlQueryRaw<int>(sql2, codart).FirstOrDefaultAsync() ;
        esPadre = cantidad > 0;

        // The net cost is the sum over every matching VALORES row of COSTO reduced by the active
        // discount percentage, with a missing discount counted as 0. For example, rows costing 100
        // and 50, with a discount of 10 on the first, give (100 - 10) + (50 - 0) = 140. The outer
        // COALESCE returns 0 when no row matches.
        string sql3 = @"
         SELECT COALESCE(SUM(VALORES.COSTO * (1 - COALESCE(DESCUENTOS.DEBEENPORCENTAJ, 0) / 100.0)), 0) AS Value
FROM VALORES
LEFT JOIN (
    SELECT CONDICIONES.NUMERO, CONDICIONES.CODCTA, CONDICIONES.CODART, 
           CONDICIONES.DEBEENPORCENTAJ, CONDICIONES.HABERENPORCENTA
    FROM CONDICIONES
    WHERE (CONDICIONES.ESTADO = 3 OR CONDICIONES.ESTADO = 6)
      AND (CONDICIONES.DEBEENPORCENTAJ > 0 OR CONDICIONES.DEBEENMONEDAA > 0)
      AND (CONDICIONES.APLICAEN = 11)
      AND (CONDICIONES.VALESDE = 'P' OR CONDICIONES.VALESDE = 'H')
      AND (CONDICIONES.FECHAH = DATEADD(YEAR, 31, '1899-12-30') OR CONDICIONES.FECHAH >= GETDATE())
) AS DESCUENTOS 
    ON VALORES.CODCTA = DESCUENTOS.CODCTA 
   AND (VALORES.CODART = DESCUENTOS.CODART OR VALORES.CODART * 0 = DESCUENTOS.CODART)
WHERE VALORES.CODART = {0}
  AND VALORES.ID_SECTOR = {1}
  AND ((VALORES.CODIVA = 21) OR (VALORES.CODIVA * 0 = 21))
  AND ((VALORES.CODIVA2 = 2) OR (VALORES.CODIVA2 * 0 = 2))
        ";
        decimal costoFinal = 0m;
        // The discount subquery keeps conditions with ESTADO 3 or 6, APLICAEN 11, VALESDE P or H,
        // and a FECHAH equal to the fixed DATEADD date or not yet past. A condition joins on
        // CODCTA and on either the article's own CODART or VALORES.CODART * 0, which is zero for a
        // numeric code. If two conditions match one VALORES row, that row's cost enters the sum
        // twice.
        var costo = await db.Database.SqlQueryRaw<decimal>(sql3, codart, sector).FirstOrDefaultAsync() ;
        costoFinal = costo;

        // Copies the catalogue fields one by one and adds the two values computed here, ESPADRE
        // and COSTO, which the first query returns only as placeholders.
        return new ArticuloABMDatosGeneralesDTO
        {
            CODART = datos.CODART,
            DESART = datos.DESART,
            COMENTA = datos.COMENTA,
            TASAIVA = datos.TASAIVA,
            ACTIVO = datos.ACTIVO,
            U_USRALT = datos.U_USRALT,
            INACTI = datos.INACTI,
            ITEM = datos.ITEM,
            MARCA = datos.MARCA,
            ID_PVTA = datos.ID_PVTA,
            CODBARRA = datos.CODBARRA,
            NUMERO_MARCA = datos.NUMERO_MARCA,
            MULT_PUB_NOVEDAD = datos.MULT_PUB_NOVEDAD,
            MULT_PUB_PROM = datos.MULT_PUB_PROM,
            PERFORMANCE = datos.PERFORMANCE,
            OFERTA = datos.OFERTA,
            CUSTOMER = datos.CUSTOMER,
            NEW = datos.NEW,
            VISIBILIDAD = datos.VISIBILIDAD,
            NOMBRE1 = datos.NOMBRE1,
            ESPADRE = esPadre,
            COSTO = costoFinal
        };
    }

    /// <summary>
    /// Gathers an article's price record, an alternative cost, its price-list ids and its supplier
    /// discounts into one DTO. It returns null when the article has no VALORES row.
    /// </summary>
    public async Task<ArticuloABMPreciosDTO> ObtenerPreciosAsync(string codart, SabioDbContext.SabioDbContext db)
    {
        // There is no sector filter here, so the first matching VALORES row of any sector is used,
        // and its ID_SECTOR later drives the price-list query. Each matching discount condition
        // adds a row. A missing discount reads as 0 percent through COALESCE.
        string sql = @"
        SELECT 
            VALORES.PRECIO,
            VALORES.CODIVA,
            VALORES.IMPIVA,
            VALORES.COSTO,
            COALESCE(DESCUENTOS.DEBEENPORCENTAJ,0) AS DEBEENPORCENTAJ,
            COALESCE(DESCUENTOS.HABERENPORCENTA,0) AS HABERENPORCENTA,
            VALORES.ID_SECTOR,
            VALORES.COD_PRECIARIO,
            VALORES.CANTIDAD,
            VALORES.UNIDADMEDIDA,
            VALORES.TIPO_DE_CAMBIO,
            VALORES.PRECIO_ORIGINAL,
            VALORES.IMPINT,
            VALORES.IGNORADESCPORVOLUM,
            VALORES.BONIFICABLE,
            VALORES.DDET_BONIFICABLE,
            VALORES.CON_PAQ,
            VALORES.CON_UNID,
            VALORES.COSID_MON,
            VALORES.IGNORAR_REDONDEO      
        FROM VALORES
        LEFT JOIN (
            SELECT 
                CONDICIONES.NUMERO, 
                CONDICIONES.CODCTA, 
                CONDICIONES.CODART,
                CONDICIONES.DEBEENPORCENTAJ, 
                CONDICIONES.HABERENPORCENTA
            FROM CONDICIONES
            WHERE (CONDICIONES.ESTADO = 3 OR CONDICIONES.ESTADO = 6)
              AND (CONDICIONES.DEBEENPORCENTAJ > 0 OR CONDICIONES.DEBEENMONEDAA > 0)
              AND CONDICIONES.APLICAEN = 11
              AND (CONDICIONES.VALESDE = 'P' OR CONDICIONES.VALESDE = 'H')
              AND (CONDICIONES.FECHAH = DATEADD(YEAR, 31, '1899-12-30') OR CONDICIONES.FECHAH >= GETDATE())
        ) AS DESCUENTOS 
            ON VALORES.CODCTA = DESCUENTOS.CODCTA 
           AND (VALORES.CODART = DESCUENTOS.CODART OR VALORES.CODART * 0 = DESCUENTOS.CODART)
        WHERE VALORES.CODART = {0}
    ";

        var precios = await db.Database
            .SqlQueryRaw<ArticuloABMPreciosDTO>(sql, codart)
            .FirstOrDefaultAsync();
        // An early null return skips the remaining three queries.
        if (precios == null)
            return null!;

        // Only the WHERE clause filters here: sector 30, this code, and a provision row with
        // TASA_AFINAL 1. The left joins and OUTER APPLY add no filtering, though extra matches can
        // add rows, and the first value is taken.
        string sql2 = @"
            SELECT COST.PRECIO_ORIGINAL AS COSTOFINAL
            FROM VALORES COST
            LEFT JOIN (
                SELECT ARTICULOS_PROVISION.CODART, ARTICULOS_PROVISION.TASA_AFINAL
                FROM ARTICULOS_PROVISION
            ) AS AFINAL ON COST.CODART = AFINAL.CODART
            OUTER APPLY (
                SELECT ARTICULOS_PROVISION.CODART, AGRUPACIONES.DESCRIPCIO
                FROM ARTICULOS_PROVISION
                INNER JOIN AGRUPACIONES_BARRAS ON AGRUPACIONES_BARRAS.CODIGODESCRIPCION = COST.CODIGOQR
                INNER JOIN AGRUPACIONES ON AGRUPACIONES.CODIGO = AGRUPACIONES_BARRAS.CODIGOPACK
                WHERE ARTICULOS_PROVISION.CODART = COST.CODART
            ) AS MARCAS_PROV
            LEFT JOIN PVTAS ON COST.U_PRIPLA = PVTAS.ID_PVTA AND PVTAS.ID_SECTOR = 30
            LEFT JOIN SYSGEN_CDU_PviEqu 
                ON SYSGEN_CDU_PviEqu.COD_PVI = COST.ARTICULO_TIPO 
                AND SYSGEN_CDU_PviEqu.ESTADO = 'S'
            LEFT JOIN (
                SELECT 
                    ANALISIS.CODART,
                    ANALISIS.NUMERO_MARCA AS NUMERO_MARCA,
                    MAX(ANALISIS.SOL_FOTOS)  AS SOL_FOTOS,
                    MAX(ANALISIS.SOL_FICHA)  AS SOL_FICHA,
                    MAX(ANALISIS.ACTUALIZAR) AS ACTUALIZAR,
                    MAX(COALESCE(ANALISIS.MULT_PUB_NOVEDAD,0)) AS MULT_PUB_NOVEDAD,
                    MAX(COALESCE(ANALISIS.MULT_PUB_PROM,0))    AS MULT_PUB_PROM,
                    MAX(ANALISIS.CODIGOQR)   AS CODIGOQR,
                    MAX(ANALISIS.PERFORMANCE) AS PERFORMANCE,
                    MAX(ANALISIS.OFERTA)     AS OFERTA,
                    MAX(ANALISIS.CUSTOMER)   AS CUSTOMER,
                    MAX(ANALISIS.NEW)        AS NEW
                FROM ANALISIS
                WHERE ANALISIS.NINFO = 22 and ANALISIS.CODART = {0}
                GROUP BY ANALISIS.CODART, ANALISIS.NUMERO_MARCA
            ) BARRAS ON BARRAS.CODART = COST.CODART
            LEFT JOIN (
                SELECT 
                    SYSGEN_CDU_PviEqu.COD_BARRA,
                    SYSGEN_CDU_PviEqu.NUMERO_GRUPO,
                    SYSGEN_CDU_PviEqu.COD_PVI,
                    SYSGEN_CDU_PviEqu.COD_ALT,
                    SYSGEN_CDU_PviEqu.DESCRIPCION,
                    SYSGEN_CDU_PviEqu.ESTADO
                FROM SYSGEN_CDU_PviEqu
                WHERE SYSGEN_CDU_PviEqu.ESTADO = 'S'
            ) SYSGEN_CDU_PviEqu ON SYSGEN_CDU_PviEqu.COD_PVI = COST.ARTICULO_TIPO
            WHERE AFINAL.TASA_AFINAL = 1
            AND COST.U_SECTORIGA = 30
            AND COST.CODART = {0}
        ";

        // For a decimal result, FirstOrDefaultAsync yields 0 when no row matches, and the branch
        // below treats that 0 as the absence of an alternative cost.
        var costoFinalResult = await db.Database
            .SqlQueryRaw<decimal>(sql2, codart)
            .FirstOrDefaultAsync();

        // The CASE maps seven COD_PRECIARIO codes to string ids, for example 600 becomes '13'. Any
        // other code produces NULL, so the list can hold null entries, one per VALORES row of the
        // article in that sector.
        string sql3 = @"
        select case when VALORES.COD_PRECIARIO=500 THEN '30' WHEN VALORES.COD_PRECIARIO=501 THEN '31' 
        WHEN VALORES.COD_PRECIARIO=502 THEN '32' WHEN VALORES.COD_PRECIARIO=600 THEN '13' 
        WHEN VALORES.COD_PRECIARIO=601 THEN '16' WHEN VALORES.COD_PRECIARIO=800 THEN '17' WHEN VALORES.COD_PRECIARIO=801 THEN '18' END AS ID_PRECIARIO
        FROM VALORES
        WHERE VALORES.CODART={0} AND VALORES.ID_SECTOR={1};
        ";
        List<string> precarios = new List<string>();
        // This query runs after the null check because it reads precios.ID_SECTOR.
        precarios = await db.Database.SqlQueryRaw<string>(sql3, codart,precios.ID_SECTOR).ToListAsync();

        // Obtener descuentos por proveedor (donde VALESDE = 'H')
        string sqlDescuentosProveedor = @"
            SELECT 
                CONDICIONES.CODCTA,
                COALESCE(CONDICIONES.HABERENPORCENTA, 0) AS HABERENPORCENTA
            FROM CONDICIONES
            WHERE (CONDICIONES.ESTADO = 3 OR CONDICIONES.ESTADO = 6)
              AND (CONDICIONES.HABERENPORCENTA > 0 OR CONDICIONES.HABERENMONEDAA > 0)
              AND CONDICIONES.APLICAEN = 11
              AND CONDICIONES.VALESDE = 'H'
              AND (CONDICIONES.FECHAH = DATEADD(YEAR, 31, '1899-12-30') OR CONDICIONES.FECHAH >= GETDATE())
              AND (CONDICIONES.CODART = {0} OR CONDICIONES.CODART * 0 = {0})
        ";
        // Supplier discounts are the conditions with VALESDE H and a positive HABER percentage or
        // HABERENMONEDAA. They use the same state, date and article-or-zero matching as above, and
        // each condition becomes one list item.
        var descuentosProveedor = await db.Database
            .SqlQueryRaw<ArticuloABMProveedorPrecioDTO>(sqlDescuentosProveedor, codart)
            .ToListAsync();
        ArticuloABMPreciosDTO result = new ArticuloABMPreciosDTO();
        // Both branches fill the same fields and differ only in COSTO. With precios.COSTO 80 and
        // costoFinalResult 95 the result carries 95, while a result of 0 keeps 80, so a stored
        // alternative cost of exactly 0 also falls back to precios.COSTO.
        if (costoFinalResult == 0M)
        {
            result.PRECIO = precios.PRECIO;
            result.CODIVA = precios.CODIVA;
            result.IMPIVA = precios.IMPIVA;
            result.COSTO = precios.COSTO;
            result.DEBEENPORCENTAJ = precios.DEBEENPORCENTAJ;
            result.HABERENPORCENTA = precios.HABERENPORCENTA;      
            result.ID_SECTOR = precios.ID_SECTOR;                
            result.COD_PRECIARIO = precios.COD_PRECIARIO;                
            result.CANTIDAD = precios.CANTIDAD;         
            result.UNIDADMEDIDA = precios.UNIDADMEDIDA;                
            result.TIPO_DE_CAMBIO = precios.TIPO_DE_CAMBIO;              
            result.PRECIO_ORIGINAL = precios.PRECIO_ORIGINAL;          
            result.IMPINT = precios.IMPINT;     
            result.IGNORADESCPORVOLUM = precios.IGNORADESCPORVOLUM;
            result.BONIFICABLE = precios.BONIFICABLE;
            result.DDET_BONIFICABLE = precios.DDET_BONIFICABLE;
            result.CON_PAQ = precios.CON_PAQ;
            result.CON_UNID = precios.CON_UNID;
            result.COSID_MON = precios.COSID_MON;
            result.IGNORAR_REDONDEO = precios.IGNORAR_REDONDEO; 
             result.PRECIARIO = precarios;
            result.DescuentosProveedor = descuentosProveedor ?? new List<ArticuloABMProveedorPrecioDTO>();                  
            return result;
        }
        else
        {
            result.PRECIO = precios.PRECIO;
            result.CODIVA = precios.CODIVA;
            result.IMPIVA = precios.IMPIVA;
            result.COSTO = costoFinalResult;
            result.DEBEENPORCENTAJ = precios.DEBEENPORCENTAJ;
            result.HABERENPORCENTA = precios.HABERENPORCENTA;        
            result.ID_SECTOR = precios.ID_SECTOR;                
            result.COD_PRECIARIO = precios.COD_PRECIARIO;                
            result.CANTIDAD = precios.CANTIDAD;         
            result.UNIDADMEDIDA = precios.UNIDADMEDIDA;                
            result.TIPO_DE_CAMBIO = precios.TIPO_DE_CAMBIO;              
            result.PRECIO_ORIGINAL = precios.PRECIO_ORIGINAL;          
            result.IMPINT = precios.IMPINT;     
            result.IGNORADESCPORVOLUM = precios.IGNORADESCPORVOLUM;
            result.BONIFICABLE = precios.BONIFICABLE;
            result.DDET_BONIFICABLE = precios.DDET_BONIFICABLE;
            result.CON_PAQ = precios.CON_PAQ;
            result.CON_UNID = precios.CON_UNID;
            result.COSID_MON = precios.COSID_MON;
            result.IGNORAR_REDONDEO = precios.IGNORAR_REDONDEO;    
            result.PRECIARIO = precarios;
            result.DescuentosProveedor = descuentosProveedor ?? new List<ArticuloABMProveedorPrecioDTO>();                
            return result;
        }
        
    }    

    /// <summary>
    /// Returns the stock of an article per deposit, computed from V_Mov_Art movements and labelled
    /// with the deposit names.
    /// </summary>
    public async Task<List<ArticuloABMStockDepositoDTO>> ObtenerStockPorDepositoAsync(string codart, SabioDbContext.SabioDbContext db)
    {
        // Movements are grouped by deposit and their Cantid values summed, with null amounts
        // counted as 0. For example, +10 and -3 in deposit 1 and +5 in deposit 2 give (1, 7) and
        // (2, 5), ordered by deposit number.
        var rows = await db.V_Mov_Art
            .AsNoTracking()
            .Where(m => m.Codart == codart)
            .GroupBy(m => m.Deposi)
            .Select(g => new
            {
                g.Key,
                Sum = g.Sum(m => m.Cantid ?? 0m)

            })
            .OrderBy(x => x.Key)
            .ToListAsync();
       
        // With no movements there is nothing to label, so the name query is skipped.
        if (rows.Count == 0)
            return new List<ArticuloABMStockDepositoDTO>();

        var numeros = rows.Select(x => x.Key).ToList();
        // Contains is translated to an IN list of the deposit numbers. A null Nombre becomes an
        // empty string, and a duplicate Numero would make ToDictionaryAsync throw.
        var nombres = await db.Depositos
            .AsNoTracking()
            .Where(d => numeros.Contains(d.Numero))
            .ToDictionaryAsync(
                d => d.Numero,
                d => d.Nombre ?? ""
            );

        // The indexer throws KeyNotFoundException for a deposit number with no Depositos row. The
        // order sorted above is kept.
        return rows
            .Select(x => new ArticuloABMStockDepositoDTO(x.Key, nombres[x.Key], x.Sum))
            .ToList();
    }    

    /// <summary>
    /// Returns the catalogue data of one article, or null when nothing matches.
    /// </summary>
    public async Task<ArticuloABMDatosGeneralesDTO> ConsultarArticuloAsync(string codart, short idsector, SabioDbContext.SabioDbContext db)
    {
        // This matches the catalogue query of ObtenerDatosGeneralesAsync plus an AFINAL join. Its
        // WHERE on TASA_AFINAL = 1 turns that left join into a requirement, so only articles with
        // a provision row flagged 1 are returned. ESPADRE and COSTO stay at their placeholder
        // values false and 0, since nothing fills them here.
        string sql = @"
            SELECT 
                ARTICULOS.CODART,
                DESART,
                COMENTA,
                TASAIVA,
                ACTIVO,
                U_USRALT,
                INACTI,
                ITEM,
                PVTAS.DESCRIP AS MARCA,
                PVTAS.ID_PVTA,
                BARRAS.CODIGOQR AS CODBARRA,
                BARRAS.NUMERO_MARCA,
                BARRAS.MULT_PUB_NOVEDAD,
                BARRAS.MULT_PUB_PROM,
                BARRAS.PERFORMANCE,
                BARRAS.OFERTA,
                BARRAS.CUSTOMER,
                BARRAS.NEW,
                SYSGEN_CDU_PviEqu.DESCRIPCION AS VISIBILIDAD,
                MARCAS_PROV.DESCRIPCIO AS NOMBRE1,
                CAST(0 AS bit) AS ESPADRE,
                CAST(0 AS decimal) AS COSTO
            FROM ARTICULOS
            INNER JOIN 
                PVTAS ON ARTICULOS.U_PRIPLA = PVTAS.ID_PVTA
            LEFT JOIN (
                SELECT ANALISIS.CODART, 
                        ANALISIS.NUMERO_MARCA AS NUMERO_MARCA,
                        MAX(ANALISIS.SOL_FOTOS) AS SOL_FOTOS,
                        MAX(ANALISIS.SOL_FICHA) AS SOL_FICHA,
                        MAX(ANALISIS.ACTUALIZAR) AS ACTUALIZAR,
                        MAX(COALESCE(ANALISIS.MULT_PUB_NOVEDAD, 0)) AS MULT_PUB_NOVEDAD,
                        MAX(COALESCE(ANALISIS.MULT_PUB_PROM, 0))    AS MULT_PUB_PROM,
                        MAX(ANALISIS.CODIGOQR) AS CODIGOQR,
                        MAX(ANALISIS.PERFORMANCE) AS PERFORMANCE,
                        MAX(ANALISIS.OFERTA) AS OFERTA,
                        MAX(ANALISIS.CUSTOMER) AS CUSTOMER,
                        MAX(ANALISIS.NEW) AS NEW
                FROM ANALISIS
                WHERE ANALISIS.NINFO = 22 
                AND ANALISIS.CODART = {0}
            
                GROUP BY ANALISIS.CODART, ANALISIS.NUMERO_MARCA
            ) AS BARRAS ON BARRAS.CODART = ARTICULOS.CODART
            LEFT JOIN (
                SELECT SYSGEN_CDU_PviEqu.COD_BARRA,
                        SYSGEN_CDU_PviEqu.NUMERO_GRUPO,
                        SYSGEN_CDU_PviEqu.COD_PVI,
                        SYSGEN_CDU_PviEqu.COD_ALT,
                        SYSGEN_CDU_PviEqu.DESCRIPCION,
                        SYSGEN_CDU_PviEqu.ESTADO
                FROM SYSGEN_CDU_PviEqu
                WHERE SYSGEN_CDU_PviEqu.ESTADO='S'
            ) AS SYSGEN_CDU_PviEqu  ON SYSGEN_CDU_PviEqu.COD_PVI = ARTICULOS.ARTICULO_TIPO
            LEFT JOIN (
                SELECT ARTICULOS_PROVISION.CODART, 
                        ARTICULOS_PROVISION.TASA_AFINAL
                FROM ARTICULOS_PROVISION
            ) AS AFINAL ON ARTICULOS.CODART = AFINAL.CODART
            LEFT JOIN (
	            SELECT ARTICULOS_PROVISION.CODART,
                       AGRUPACIONES.DESCRIPCIO
                FROM ARTICULOS_PROVISION
                INNER JOIN ARTICULOS ON ARTICULOS.CODART = ARTICULOS_PROVISION.CODART
                inner JOIN AGRUPACIONES_BARRAS ON AGRUPACIONES_BARRAS.CODIGODESCRIPCION = ARTICULOS.CODIGOQR
                INNER JOIN AGRUPACIONES ON AGRUPACIONES.CODIGO = AGRUPACIONES_BARRAS.CODIGOPACK
            ) AS MARCAS_PROV ON MARCAS_PROV.CODART = ARTICULOS.CODART
                WHERE AFINAL.TASA_AFINAL=1 AND ARTICULOS.U_SECTORIGA= {1} and ARTICULOS.CODART = {0}
        ";
        var row = await db.Database
            .SqlQueryRaw<ArticuloABMDatosGeneralesDTO>(sql, codart, idsector)
            .FirstOrDefaultAsync();

        // The materialized row is returned as is, without the copy and the extra values that
        // ObtenerDatosGeneralesAsync adds.
        return row;
    }
}

/// <summary>
/// DTO interno para consultar ARTICULOS_PROVISION por proveedor y artículo.
/// </summary>
internal sealed class ApiArticuloProveedorRow
{
    /// <summary>
    /// Every property is nullable, so a NULL in any column maps without an error.
    /// </summary>
    public decimal? PRECIO_COMPRA { get; set; }
    public string? NROART_PROV { get; set; }
    public decimal? DEMORAARANCEL { get; set; }
    public string? ZONAARANCELAR { get; set; }
    public string? ENVASE_PVNETO { get; set; }
    public short? ID_PVTACOMPRAS { get; set; }
    public decimal? IMP_INT_COMPRA { get; set; }
    public short? ENVASE_PVTA { get; set; }
    public short? ENVASE_PVMONEDA { get; set; }
    public bool? ULTIMOPRECIO { get; set; }
    public bool? ESPACKUNIDAD { get; set; }
    public short? APAGARDESDEA { get; set; }
    public string? ENVASE_PVMONOTRA { get; set; }
    public short? ID_PVTAUNIDADCOMPRA { get; set; }
    public short? ID_PVTAPACKCOMPRA { get; set; }
    public decimal? CANTIDADUNIDADCOMPRA { get; set; }
    public decimal? CANTIDADPACKCOMPRA { get; set; }
    public decimal? PRECIO_COMPRA_ORIG { get; set; }
    public decimal? PRECIO_COMPRA_UNIDAD { get; set; }
    public decimal? PRECIO_COMPRA_PACK { get; set; }
    public short? COD_MONEDACOMPRA { get; set; }
}

/// <summary>
/// Resultado interno del query de catálogo para una cuenta.
/// </summary>
internal sealed class ApiCatalogoRow
{
    /// <summary>
    /// InterReal and InterPers are non-nullable value types, so a source row must provide both.
    /// </summary>
    public long InterReal { get; set; }
    public short InterPers { get; set; }
    /// <summary>
    /// The null! initializer only silences the nullable warning. RazonSoci stays null until a value
    /// is assigned.
    /// </summary>
    public string RazonSoci { get; set; } = null!;
    public decimal? Categ1 { get; set; }
    public decimal? Categ2 { get; set; }
    public decimal? Categ3 { get; set; }
    public decimal? Categ4 { get; set; }
    public string? Iva { get; set; }
    public string? Ingresos { get; set; }
    public short? Lisprec { get; set; }
    public string? Direccion { get; set; }
    public string? Localidad { get; set; }
    public string? CodPos { get; set; }
    public string? Telefono { get; set; }
    public string? Email { get; set; }
    public string? Destinocta { get; set; }
    public string? Vendedor { get; set; }
    public string? NroencdecFiid { get; set; }
    public string? DdjjidFiid { get; set; }
    public string? WfServiciosFiid { get; set; }
    public string? FacelectFiid { get; set; }
}

/// <summary>
/// Resultado de consultar un artículo en V_CatalogoModel junto con el precio de stock.
/// </summary>
internal sealed class FiltradoRow
{
    /// <summary>
    /// Articulo is null until assigned, despite its non-nullable type. A null Stock stands apart
    /// from a stock of 0.
    /// </summary>
    public V_CatalogoModel Articulo { get; set; } = null!;
    public decimal? Stock { get; set; }
}

/// <summary>
/// Amounts and account numbers here are non-nullable, so any query that fills this class must
/// return a value in every row.
/// </summary>
internal sealed class ApiDescuentoCondicionRow
{
    public long NRO_CUENTA { get; set; }
    public string? CODART { get; set; }
    public string? APLICAA { get; set; }
    /// <summary>
    /// A NULL percentage cannot be stored here, which is what the COALESCE(..., 0) on the same
    /// column in the supplier-discount query above provides for.
    /// </summary>
    public decimal HABERENPORCENTA { get; set; }
}

/// <summary>
/// The columns parallel the prices query, plus COSTO_CALCULADO. All numeric and flag fields are
/// non-nullable, so NULLs must be replaced before mapping.
/// </summary>
internal sealed class PrecioEfectivoRow
{
    public decimal PRECIO { get; set; }
    public decimal COSTO { get; set; }
    public decimal COSTO_CALCULADO { get; set; }
    public decimal DEBEENPORCENTAJ { get; set; }
    public decimal HABERENPORCENTA { get; set; }
    public short CODIVA { get; set; }
    public decimal IMPIVA { get; set; }
    public short ID_SECTOR { get; set; }
    public long COD_PRECIARIO { get; set; }
    public decimal CANTIDAD { get; set; }
    public decimal UNIDADMEDIDA { get; set; }
    public decimal TIPO_DE_CAMBIO { get; set; }
    public decimal PRECIO_ORIGINAL { get; set; }
    public decimal IMPINT { get; set; }
    /// <summary>
    /// This name differs from the IGNORADESCPORVOLUM column read above, so a query mapping by name
    /// must alias the column to IGNORA_DESC_VOLUM.
    /// </summary>
    public bool IGNORA_DESC_VOLUM { get; set; }
    public bool BONIFICABLE { get; set; }
    public bool DDET_BONIFICABLE { get; set; }
    public bool CON_PAQ { get; set; }
    public bool CON_UNID { get; set; }
    public string? COSID_MON { get; set; }
    public bool IGNORAR_REDONDEO { get; set; }
}

/// <summary>
/// CODART and TIPO_LIST_PREC carry null! and are expected to be set. PRECIO must be non-null.
/// </summary>
internal sealed class ApiCategoriaPrecioItemRow
{
    public string CODART { get; set; } = null!;
    public string TIPO_LIST_PREC { get; set; } = null!;
    public decimal PRECIO { get; set; }
}

internal sealed class ApiDescripcionNutritivaRow
{
    public string? CODART { get; set; }
    public string? NombreElemento { get; set; }
    public string? DestacadoTexto { get; set; }
    /// <summary>
    /// Porcion, Cantidad and Diario are non-nullable decimals, while ORDEN and NivelJerarquia
    /// accept NULL.
    /// </summary>
    public decimal Porcion { get; set; }
    public decimal Cantidad { get; set; }
    public decimal Diario { get; set; }
    public int? ORDEN { get; set; }
    public int? NivelJerarquia { get; set; }
    public string? TipoCalculo { get; set; }
}

/// <summary>
/// ANIO is a short and MES_TXT holds text, and both amounts must be non-null decimals.
/// </summary>
internal sealed class ApiHistorialComboRow
{
    public string? CODIGO { get; set; }
    public short ANIO { get; set; }
    public string? MES_TXT { get; set; }
    public decimal MONTO_MENSUAL_S_IVA { get; set; }
    public decimal MONTO_MENSUAL_C_IVA { get; set; }
}

/// <summary>
/// It has the same shape as the monthly row, with an int CANTIDAD in place of the text month.
/// </summary>
internal sealed class ApiHistorialAnualComboRow
{
    public string? CODIGO { get; set; }
    public short ANIO { get; set; }
    public int CANTIDAD { get; set; }
    public decimal MONTO_MENSUAL_S_IVA { get; set; }
    public decimal MONTO_MENSUAL_C_IVA { get; set; }
}

internal sealed class ApiBarraArticuloRow
{
    public string? CODART { get; set; }
    /// <summary>
    /// CODIGO_BARRA uses null! and is expected to be set, and NUMERO_MARCA needs a non-null int.
    /// </summary>
    public string CODIGO_BARRA { get; set; } = null!;
    public int NUMERO_MARCA { get; set; }
}

/// <summary>
/// DTO interno para consultar RIDÓS sin que el model compartido requiera recompilación.
/// </summary>
  public class ArticuloRidoRow
{
    /// <summary>
    /// Every column is a nullable string, so a NULL in any of them maps without an error.
    /// </summary>
    public string? CODART { get; set; }
    public string? NOMCIENT { get; set; }
    public string? TIPO { get; set; }
    public string? NOMBRE { get; set; }
    public string? OBSERVAC { get; set; }
    public string? GLUTEN { get; set; }
    public string? PORGLUTEN { get; set; }
    public string? TACC_CERT_TERCERO { get; set; }
    public string? TACC_GLUTEN { get; set; }
    public string? TACC_APTO { get; set; }
    public string? TACC_OBSOLMEDORNES { get; set; }
    public string? TACC_FECHA_CERT { get; set; }
    public string? TACC_NRO_CONTRATO { get; set; }
    public string? TACC_NRO_PROV_COM { get; set; }
    public string? TACC_NRO_CERTIFICADO { get; set; }
    public string? TACC_RAZON_SOCIAL { get; set; }
    public string? TACC_PLANTA { get; set; }
    public string? FRAGMENT_ID { get; set; }
}
