using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using QuataTia.DTOs;
using QuataTia.DTOs.Articulos;
using QuataTia.DTOs.Comprobantes;
using QuataTia.DTOs.Configuration;
using QuataTia.DTOs.ComprobantesNoCon;
using SabioDbContext;

namespace SabioAPI.Services.Domain
{
    public partial class ComprobantesNoContablesService : ServiceErrorBase, IComprobantesNoContablesService
    {
        // ─────────────────────────────────────────────────────────────────
        /// <summary>
        /// Retorna el código de la primera línea del comprobante.
        /// Ordena por Refeuno (secuencia de inserción) y usa Movnum solo como
        /// desempate para garantizar resultados deterministas.
        /// Usar FirstOrDefaultAsync directamente es incorrecto: PostgreSQL no
        /// garantiza el orden físico de los filas existentes sin ORDER BY explícito.
        /// </summary>
        private static async Task<string> ObtenerCodigoArticuloPrimeraLinea(
            SabioDbContext.SabioDbContext db,
            string codigoComprobante, int nroCuenta)
            => await db.Set<DetmovnoconartModel>()
                .AsNoTracking()
                .Where(d =>
                    d.Clavmo  == codigoComprobante &&
                    d.Nroasi  == nroCuenta &&
                    d.Deposi  == 0 &&
                    d.Ctanotrab == 0 &&
                    d.Cantid  >= 0)
                .OrderBy(d => d.Refeuno)
                .ThenBy(d => d.Movnum)
                .Select(d => (d.Codart ?? string.Empty).Trim())
                .Where(c => c.Length > 0)
                .FirstOrDefaultAsync() ?? "";

        // ─────────────────────────────────────────────────────────────────
        /// <summary>
        /// Obtiene la Razsoc del tercero y la ruta de la imagen de usuario del logeado desde
        /// /Usuario/Imagen. Retorna "{WebOrigin}/Usuario/Imagen".
        /// Cae en "" si el claim no existe o está vacío.
        /// </summary>
        private async Task<string> ObtenerNombreTerceroAsync(int ctacte)
            => (await _TercerosSvc!.ObtenerParaCuentasCorrientesListAsync(ctacte))
                .FirstOrDefault()?.Razsoc ?? string.Empty;

        private string ResolverRutaImagenUsuario()
        {
            // The value of the Alias claim is used only to decide whether a path is returned; it
            // is not part of the URL.
            string alias = _httpContextAccessor.HttpContext?.User?.Claims
                .FirstOrDefault(c => c.Type == "Alias")?.Value ?? "";
            // A missing or blank Alias yields an empty string rather than a URL.
            return string.IsNullOrWhiteSpace(alias) ? "" : $"{WebOrigin}/Usuario/Imagen";
        }

        // ─────────────────────────────────────────────────────────────────
        /// <summary>
        /// Genera el código DEFINITIVO para un comprobante que todavía tiene código TMP.
        /// Se llama en el primer "pase" de Modificar (cuando Codigo.StartsWith("TMP"))
        /// para que las líneas de detalle y el stock_orden ya tengan el código real
        /// antes de importar las líneas desde el carrito.
        /// No toca Contador ni la fecha — solo lee el TMP vínculo activo.
        /// </summary>
        private async Task<string?> GenerarCodigoDefinitivoModificarAsync(
            SabioDbContext.SabioDbContext db,
            string codigoTmp,
            short codimpCfg,
            string concar)
        {
            // Buscar TMP vínculo activo (NroMov=-1, Detalle=1) para este código
            const string tmpVinculoSql =
                "SELECT NroCuenta AS \"NroCuenta\", Tipo AS \"Tipo\", Fecha AS \"Fecha\", Codigo AS \"Codigo\", Num AS \"Num\" " +
                "FROM Tablas.ComprobantesTemporales " +
                "WHERE Codigo = @p0 AND NroMov = -1 AND Detalle = 1";
            // Only the active TMP link row (NroMov = -1, Detalle = 1) is read; its Tipo, NroCuenta
            // and Num seed the final code.
            var tmpRows = await db.Database
                .SqlQueryRaw<TmpVinculoFila>(
                    tmpVinculoSql, codigoTmp)
                .ToListAsync();
            // Emptiness is checked with Count on the next line.
            var tmpModel = tmpRows.FirstOrDefault()!;
            if (tmpRows.Count == 0) return null;

            // Detectar categoría activa del comprobante para tomar la letra del código
            const string catSql =
                "SELECT c.Catego AS \"Value\" FROM Cuentas.movnocon c " +
                "JOIN Cuentas.detmovnocon d ON d.Nroasi = c.Nroasi AND d.Movcue = 1 " +
                "WHERE d.Clavmo = @p0 " +
                "UNION ALL " +
                "SELECT c.Catego FROM Cuentas.movnoconlib c " +
                "JOIN Cuentas.detmovnoconlib d ON d.Nroasi = c.Nroasi AND d.Movcue = 1 " +
                "WHERE d.Clavmo = @p0 LIMIT 1";
            // The UNION ALL with LIMIT 1 takes a category from movnocon or movnoconlib; with no
            // row the result is 0 and the fallback below applies.
            short categoActiva = await db.Database
                .SqlQueryRaw<short>(catSql, codigoTmp)
                .FirstOrDefaultAsync();
            // A non-positive category is replaced: 2 when codimpCfg as text equals concar,
            // otherwise CATEGORÍA_NO_CONTABLE.
            if (categoActiva <= 0)
                categoActiva = (short)(codimpCfg.ToString() == concar ? 2 : CATEGORÍA_NO_CONTABLE);

            short tipodetFinal = tmpModel.Tipo;
            short numFinal     = tmpModel.Num;
            int   ctacteFinal  = tmpModel.NroCuenta;

            // The first candidate keeps the TMP row's own Num; it is recalculated only if this
            // code is already taken.
            string codigoDefinitivo = FormatearCodigo(categoActiva, codimpCfg, tipodetFinal, tmpModel.NroCuenta, numFinal);

            // Si el código resultante es idéntico al TMP (caso raro: cat/imp coinciden), no hay nada que hacer
            if (codigoDefinitivo == codigoTmp) return codigoDefinitivo;

            // Verificar que el destino no esté ocupado; si lo está, recalcular el número
            const string verificarSql =
                "SELECT (SELECT COUNT(*) FROM Cuentas.detmovnocon   WHERE Clavmo = @p0) " +
                "     + (SELECT COUNT(*) FROM Cuentas.detmovnoconlib WHERE Clavmo = @p0) " +
                "     + (SELECT COUNT(*) FROM Tablas.ComprobantesTemporales WHERE Codigo = @p0) AS \"Value\"";
            // The code counts as taken if it appears in either detail table or in the temporary
            // table; any positive total triggers renumbering.
            int ocupado = await db.Database.SqlQueryRaw<int>(verificarSql, codigoDefinitivo).FirstOrDefaultAsync();
            if (ocupado > 0)
            {
                // COALESCE makes the next number 1 when no rows match, otherwise MAX(Num) + 1
                // across the three sources.
                const string maxNumSql =
                    "SELECT COALESCE(MAX(Num), 0) + 1 AS \"Value\" FROM " +
                    "(SELECT Num FROM Cuentas.detmovnocon   WHERE Ficha = @p0 AND Clinea = @p1 AND Tipodet = @p2 " +
                    "  UNION ALL " +
                    " SELECT Num FROM Cuentas.detmovnoconlib WHERE Ficha = @p0 AND Clinea = @p1 AND Tipodet = @p2 " +
                    "  UNION ALL " +
                    " SELECT Num FROM Tablas.ComprobantesTemporales WHERE NroCuenta = @p0 AND Nombre = @p1 AND Tipo = @p2 " +
                    ") AS Todos";
                short numRecalc = await db.Database
                    .SqlQueryRaw<short>(maxNumSql, tipodetFinal, ctacteFinal, tipodetFinal)
                    .FirstOrDefaultAsync();
                numFinal       = numRecalc;
                // The recalculated code is returned without checking occupancy a second time.
                codigoDefinitivo = FormatearCodigo(categoActiva, codimpCfg, tipodetFinal, tmpModel.NroCuenta, numFinal);
            }

            return codigoDefinitivo;
        }

        private sealed class TmpVinculoFila
        {
            public int NroCuenta { get; set; }
            public short Tipo { get; set; }
            public DateTime Fecha { get; set; }
            public string Codigo { get; set; } = "";
            public short Num { get; set; }
        }

        // ─────────────────────────────────────────────────────────────────
        /// <summary>
        /// Formatea el código de comprobante sin acceder a BD.
        /// Formato: [Cat (1)] [Modo (1)] [TipoDet padded 2] [NroCuenta padded 5] [Num padded 3]
        /// Modo: 2 = Contable ( cat bucket 22),  1 = No Contable (cat bucket 21/23).
        /// Condición: codimpCfg == concar → Contable, sino No Contable.
        /// </summary>
        private static string FormatearCodigo(
            short categoActiva,
            short codimpCfg,
            short tipodet,
            int   ctacte,
            short num)
        {
            // Example: category 2, Contable, tipodet 5, ctacte 123, num 7 gives "2" + "2" + "05" +
            // "00123" + "007" = "220500123007".
            string cat  = categoActiva.ToString();
            // The mode digit depends only on codimpCfg matching CodigosConstantesCodimp.Contable;
            // concar plays no part here.
            string modo = codimpCfg == (short)CodigosConstantesCodimp.Contable ? "2" : "1";
            // The D2, D5 and D3 formats pad with zeros but never truncate, so a larger value makes
            // the code longer than the fixed layout.
            string td   = tipodet.ToString("D2");
            string nro  = ctacte.ToString("D5");
            string n    = num.ToString("D3");
            return cat + modo + td + nro + n;
        }
        // ─────────────────────────────────────────────────────────────────
        /// <summary>Página paginada de HistoricosModel en Dictionary&lt;(nrocta,tipo,num),Saldte&gt; siguiendo la cadena Histo1→Histo8.</summary>
        private static async Task<Dictionary<(int, short, short), decimal?>> CargarHistosPageAsync(
            SabioDbContext.SabioDbContext db,
            List<(int nrocta, short tipo, short num)> claves)
        {
            // With no keys, no query is sent and an empty dictionary is returned.
            if (claves.Count == 0) return new();
            var nros  = claves.Select(k => k.nrocta).ToArray();
            var tipos = claves.Select(k => (int)k.tipo).ToArray();
            var nums  = claves.Select(k => (int)k.num).ToArray();
            var result = new Dictionary<(int, short, short), decimal?>();
            var remaining = new List<(int nro, int tipo, int num, int fil)>();

            // Step one reads fil = 1 for every key in one round trip, passing the keys as three
            // parallel int arrays expanded with UNNEST.
            const string h1 = """
                SELECT tr.nrocta, tr.tipo, tr.num, h.fil, h.saldte
                FROM (SELECT UNNEST(@p0::int[]) AS nrocta, UNNEST(@p1::int[]) AS tipo, UNNEST(@p2::int[]) AS num) tr
                JOIN facturador."Historicos" h ON h.nroasi=tr.nrocta AND h.tipo=tr.tipo AND h.numero=tr.num AND h.fil=1
                """;
            await using (var cmd = db.Database.GetDbConnection().CreateCommand())
            {
                cmd.CommandText = h1;
                cmd.Parameters.Add(new NpgsqlParameter("p0", nros));
                cmd.Parameters.Add(new NpgsqlParameter("p1", tipos));
                cmd.Parameters.Add(new NpgsqlParameter("p2", nums));
                // The connection is opened only if closed and is left open here, so it stays
                // shared with the DbContext.
                if (cmd.Connection!.State != System.Data.ConnectionState.Open) await cmd.Connection.OpenAsync();
                await using var rdr = await cmd.ExecuteReaderAsync();
                while (await rdr.ReadAsync())
                {
                    var nro = rdr.GetInt32(0); var tipo = rdr.GetInt32(1); var num = rdr.GetInt32(2); var fil = rdr.GetInt32(3);
                    decimal? saldte = rdr.IsDBNull(4) ? null : rdr.GetDecimal(4);
                    // A zero balance ends the chain and is stored as null; a later fil row
                    // overwrites the value for the same key.
                    result[(nro, (short)tipo, (short)num)] = saldte == 0 ? null : saldte;
                    // In C#, null != 0 is true, so a NULL saldte also continues to the next fil.
                    if (saldte != 0) remaining.Add((nro, tipo, num, fil));
                }
            }

            // The chain is followed at most through fil 8, and only for keys whose last balance
            // was not zero.
            for (int f = 2; f <= 8 && remaining.Count > 0; f++)
            {
                var nros2  = remaining.Select(r => r.nro).ToArray();
                var tipos2 = remaining.Select(r => r.tipo).ToArray();
                var nums2  = remaining.Select(r => r.num).ToArray();
                var nx = new List<(int nro, int tipo, int num, int fil)>();
                await using var cmd2 = db.Database.GetDbConnection().CreateCommand();
                // Only the loop counter f is interpolated into the SQL; the keys still go in as
                // parameters.
                cmd2.CommandText = $"""
                    SELECT tr.nrocta, tr.tipo, tr.num, h.fil, h.saldte
                    FROM (SELECT UNNEST(@p0::int[]) AS nrocta, UNNEST(@p1::int[]) AS tipo, UNNEST(@p2::int[]) AS num) tr
                    JOIN facturador."Historicos" h ON h.nroasi=tr.nrocta AND h.tipo=tr.tipo AND h.numero=tr.num AND h.fil={f}
                    """;
                cmd2.Parameters.Add(new NpgsqlParameter("p0", nros2));
                cmd2.Parameters.Add(new NpgsqlParameter("p1", tipos2));
                cmd2.Parameters.Add(new NpgsqlParameter("p2", nums2));
                if (cmd2.Connection!.State != System.Data.ConnectionState.Open) await cmd2.Connection.OpenAsync();
                await using var rdr2 = await cmd2.ExecuteReaderAsync();
                while (await rdr2.ReadAsync())
                {
                    var nro = rdr2.GetInt32(0); var tipo = rdr2.GetInt32(1); var num = rdr2.GetInt32(2);
                    decimal? saldte = rdr2.IsDBNull(4) ? null : rdr2.GetDecimal(4);
                    result[(nro, (short)tipo, (short)num)] = saldte == 0 ? null : saldte;
                    if (saldte != 0) nx.Add((nro, tipo, num, f));
                }
                remaining = nx;
            }
            // Keys whose balance is still non-zero after fil 8 are set to null. Keys with no fil =
            // 1 row never appear in the result.
            remaining.ForEach(r => result[(r.nro, (short)r.tipo, (short)r.num)] = null);
            return result;
        }

        // ─────────────────────────────────────────────────────────────────
        /// <summary>Obtiene la categoría (Catego) del comprobante buscando primero en movnocon
        /// y, si no existe, en movnoconlib. Retorna null si no se encuentra.
        /// </summary>
        private async Task<int?> ObtenerComprobanteMonedaAsync(string codigoComprobante)
        {
            // The category is looked up first through the movnocon detail row with Movcue = 1.
            const string sqlCat = """
                SELECT c."Catego" AS "Value"
                FROM "Cuentas"."movnocon"    c
                JOIN "Cuentas"."detmovnocon" d ON d."Nroasi" = c."Nroasi" AND d."Movcue" = 1
                WHERE d."Clavmo" = @codigo
                LIMIT 1
                """;
            var cat = await _db.Database
                .SqlQueryRaw<int?>(sqlCat, new Npgsql.NpgsqlParameter("codigo", codigoComprobante))
                .FirstOrDefaultAsync();
            // movnoconlib is queried only when movnocon gives no row or a NULL category.
            if (cat == null)
            {
                const string sqlCatLib = """
                    SELECT c."Catego" AS "Value"
                    FROM "Cuentas"."movnoconlib"    c
                    JOIN "Cuentas"."detmovnoconlib" d ON d."Nroasi" = c."Nroasi" AND d."Movcue" = 1
                    WHERE d."Clavmo" = @codigo
                    LIMIT 1
                    """;
                cat = await _db.Database
                    .SqlQueryRaw<int?>(sqlCatLib, new Npgsql.NpgsqlParameter("codigo", codigoComprobante))
                    .FirstOrDefaultAsync();
            }
            return cat;
        }

        // ─────────────────────────────────────────────────────────────────
        /// <summary>Calcula el saldo GRID.</summary>
        private static decimal CalcularSaldoGrid(List<LineaCarritoModel> lineas)
        {
            // Null Tot, Credit and Debit values count as zero.
            decimal suma = 0m, haber = 0m, debe = 0m;
            foreach (var l in lineas)
            {
                suma  += l.Tot   ?? 0m;
                haber += l.Credit ?? 0m;
                debe  += l.Debit  ?? 0m;
            }
            // VAT is 21% of the summed Tot, rounded to cents. Example: Tot 100.00 gives VAT 21.00
            // and a total of 121.00.
            decimal sumaIva = Math.Round(suma * 0.21m, 2);
            decimal sumaReal = Math.Round(suma + sumaIva, 2);
            // A total in the range (-1, 0] becomes 0, and anything lower is made positive, so
            // sumaReal is never negative.
            if (sumaReal <= 0m && sumaReal > -1m) sumaReal = 0m;
            else if (sumaReal < 0m) sumaReal = Math.Abs(sumaReal);

            decimal haberReal;
            // A negative credit total is made positive; debe is added with its sign as it stands.
            if (haber == 0m) haberReal = haber;
            else if (haber < 0m) haberReal = Math.Abs(haber);
            else haberReal = haber;

            return sumaReal + haberReal + debe;
        }
    }
}
