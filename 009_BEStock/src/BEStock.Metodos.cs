/*
 * Finds the default stock position for an article in a deposit, creating a fallback location when
 * the deposit has none. It also reads and writes per-account benefits by brand and by category,
 * and looks up brands, categories, subcategories, product types and article attributes.
 * ObtenerPosicionXDefecto builds SqlKata queries, compiles them with the shared compiler, loads
 * their bindings into Environment.DB and reads back one number. The other methods run Dapper
 * directly on Environment.DB.connection. Benefit and attribute methods log any exception and
 * return an empty result or false. The catalog lookups let exceptions reach the caller.
 */
using Comunes;
using Comunes.Models;
using Comunes.Models.AtributosArticulos;
using SylaVel;
using Comunes.Models.Stock;
using Dapper;
using SqlKata;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;

namespace BE_Stock
{
    public partial class BEStock
    {
        /// <summary>
        /// Tries up to three sources in order and stops at the first non-zero number. For a sale,
        /// it takes UBICING_ from the article's in-use assignment with the lowest TIPOORD_.
        /// Otherwise, it takes UBICWHE_ from the article's assignment. If that gives nothing, it
        /// takes the deposit's location with the lowest ORDEN_. As a last step, it creates a new
        /// location for the deposit.
        /// </summary>
        public int ObtenerPosicionXDefecto(string Articulo, bool EsVenta, short Deposito)
        {
            // Zero means "not found" at every stage, and each later stage is gated on it. Because
            // mRes is only replaced by a value a query returned, a failing query leaves it at 0.
            int mRes = 0;
            try
            {
                if (EsVenta)
                {
                    // Joins locations to the article's assignments and keeps only rows with
                    // SINUSO_ = 0. The ordering plus Limit(1) makes the lowest TIPOORD_ row win.
                    var _Query = new Query("UBICACIONES_ART")
                                    .Join("LUGXART", "UBICACIONES_ART.NUMERO_", "LUGXART.UBICACI_")
                                    .Select("UBICING_")
                                    .Where("ARTICULO_", Articulo)
                                    .Where("DEPOSI_", Deposito)
                                    .Where("SINUSO_", 0)
                                    .OrderBy("TIPOORD_")
                                    .Limit(1);
                    var result = compiler.Compile(_Query);
                    var query = result.Sql;
                    // The compiled SQL refers to named placeholders, so their values must be
                    // imported before GetNumber runs the text.
                    Environment.DB.ImportParameters(result.NamedBindings);
                    mRes = Environment.DB.GetNumber(query);
                }
                else
                {
                    // Unlike the sale branch, this one applies no SINUSO_ filter, ordering or
                    // limit, and reads UBICWHE_ instead of UBICING_.
                    var _Query = new Query("UBICACIONES_ART")
                                    .Join("LUGXART", "UBICACIONES_ART.NUMERO_", "LUGXART.UBICACI_")
                                    .Select("UBICWHE_")
                                    .Where("ARTICULO_", Articulo)
                                    .Where("DEPOSI_", Deposito);

                    var result = compiler.Compile(_Query);
                    var query = result.Sql;
                    Environment.DB.ImportParameters(result.NamedBindings);
                    mRes = Environment.DB.GetNumber(query);
                }

                // Reached when the article has no assignment in this deposit, or when the chosen
                // column held 0.
                if (mRes == 0)
                {
                    // Ignores the article and picks the deposit's first location by ORDEN_.
                    var _Query = new Query("UBICACIONES_ART")
                                    .Select("NUMERO_")
                                    .Where("DEPOSI_", Deposito)
                                    .OrderBy("ORDEN_")
                                    .Limit(1);
                    var result = compiler.Compile(_Query);
                    var query = result.Sql;
                    Environment.DB.ImportParameters(result.NamedBindings);
                    mRes = Environment.DB.GetNumber(query);
                    // The deposit has no locations at all. For example, Deposito 3 yields a
                    // location named "POSICION 3" with code "POSD3", enabled and with every flag
                    // false.
                    if (mRes == 0)
                    {
                        //Creo la ubicacion
                        UBICACIONES_ART mUbi = new UBICACIONES_ART(Environment)
                        { DEPOSI_ = Deposito, NUMERO_ = 0, NOMBRE_ = "POSICION " + Deposito.ToString(), CODIGO_ = "POSD" + Deposito.ToString(), ORDEN_ = 0, SINCTRL_ = false, PICKING_ = false, ROBOT_ = false, MANUAL_ = false, SINUSO_=false };
                        // The number is read back from mUbi only when Agregar reports success. On
                        // failure, mRes stays 0 and the caller receives 0.
                        if (mUbi.Agregar())
                        {
                            mRes = mUbi.NUMERO_;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not rethrown, so callers must treat 0 as "no position".
                MyLogger.logger.Error("Error al consultar en la tabla LUGXARTBEStock.ObtenerPosicionXDefecto. " + ex.Message);
            }
            return mRes;
        }

        /// <summary>
        /// Returns every brand with no filter. Exceptions are not caught here.
        /// </summary>
        public async Task<IEnumerable<Marca>> ObtenerMarcasAsync()
        {
            IEnumerable<Comunes.Models.Stock.Marca> r = await Environment.DB.connection.QueryAsync<Comunes.Models.Stock.Marca>
                ("SELECT CODIGO_,NOMBRE_ FROM MARCA;");
            return r;
        }

        /// <summary>
        /// Returns only the given account's brand benefits. On any error, it returns an empty
        /// sequence so callers can still enumerate.
        /// </summary>
        public async Task<IEnumerable<BeneficioXMarcaModel>> ObtenerBeneficiosXMarcaAsync(int cuenta)
        {
            try
            {
                // ID is aliased explicitly so Dapper maps it onto the model's ID property.
                string query = $"select id as ID, MARCA , CUENTA, BENEFI FROM BENEXMAR WHERE CUENTA=@Cuenta";
                return await
                    Environment.DB.connection.QueryAsync<BeneficioXMarcaModel>(query, new { Cuenta = cuenta });
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener beneficios por marca." + ex.Message);
                return Array.Empty<BeneficioXMarcaModel>();
            }
        }
        /// <summary>
        /// Inserts one row from the model's MARCA, CUENTA and BENEFI. The model's ID is not used or
        /// filled in. Returns true when the database reports at least one affected row.
        /// </summary>
        public async Task<bool> AgregarBeneficioXMarcaAsync(BeneficioXMarcaModel b)
        {
            try
            {
                int r = await Environment.DB.connection.ExecuteAsync
                ("INSERT INTO BENEXMAR (MARCA, CUENTA, BENEFI) VALUES (@MARCA,@CUENTA,@BENEFI);", new { MARCA = b.MARCA, CUENTA = b.CUENTA, BENEFI = b.BENEFI });
                return r > 0;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al agregar beneficio por marca." + ex.Message);

                return false;
            }
        }
        /// <summary>
        /// Rows are matched by account and brand, not by ID, so every row for that pair is updated.
        /// A negative benefit such as -5 is logged and rejected before any database call. Zero is
        /// accepted.
        /// </summary>
        public async Task<bool> ModificarBeneficioXMarcaAsync(BeneficioXMarcaModel b)
        {
            try
            {
                if (b.BENEFI < 0)
                {
                    MyLogger.logger.Error($"Error al modificar el beneficio por marca. El beneficio no es valido.");
                    return false;
                }
                int r = await Environment.DB.connection.ExecuteAsync
                ("UPDATE BENEXMAR SET  CUENTA=@CUENTA, BENEFI=@BENEFI WHERE CUENTA=@CUENTA AND MARCA=@MARCA",
                    new { MARCA = b.MARCA, CUENTA = b.CUENTA, BENEFI = b.BENEFI });
                return r > 0;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al modificar el beneficio por marca. " + ex.Message);

                return false;
            }
        }
        /// <summary>
        /// Deletes only when both the ID and the account match, so an ID belonging to another
        /// account removes nothing and returns false.
        /// </summary>
        public async Task<bool> EliminarBeneficioXMarcaAsync(int cuenta, int id)
        {
            try
            {
                int r = await Environment.DB.connection.ExecuteAsync
                ($"DELETE FROM BENEXMAR WHERE ID=@ID AND CUENTA = @Cuenta", new { ID = id, Cuenta = cuenta });
                return r > 0;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al eliminar beneficio por marca en la tabla BENEXMAR." + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Same shape as the brand version, but reads BENEXRUB filtered by account, with the ID
        /// aliased for mapping.
        /// </summary>
        public async Task<IEnumerable<BeneficioXRubroModel>> ObtenerBeneficiosXRubroAsync(int cuenta)
        {
            try
            {
                string query = $"select id as ID, RUBRO , CUENTA, BENEFI FROM BENEXRUB WHERE CUENTA=@Cuenta";
                return await
                    Environment.DB.connection.QueryAsync<BeneficioXRubroModel>(query, new { Cuenta = cuenta });
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener beneficios por marca." + ex.Message);
                return Array.Empty<BeneficioXRubroModel>();
            }
        }
        /// <summary>
        /// Account-scoped delete on BENEXRUB. A mismatched ID/account pair affects no rows and
        /// yields false.
        /// </summary>
        public async Task<bool> EliminarBeneficioXRubroAsync(int cuenta, int id)
        {
            try
            {
                int r = await Environment.DB.connection.ExecuteAsync
                ($"DELETE FROM BENEXRUB WHERE ID=@ID AND CUENTA = @Cuenta", new { ID = id, Cuenta = cuenta });
                return r > 0;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al eliminar beneficio por marca en la tabla BENEXMAR." + ex.Message);

                return false;
            }
        }
        /// <summary>
        /// Inserts one category benefit row. Success means at least one affected row.
        /// </summary>
        public async Task<bool> AgregarBeneficioXRubroAsync(BeneficioXRubroModel b)
        {
            try
            {
                int r = await Environment.DB.connection.ExecuteAsync
                ("INSERT INTO BENEXRUB (RUBRO, CUENTA, BENEFI) VALUES (@RUBRO,@CUENTA,@BENEFI);", new { RUBRO = b.RUBRO, CUENTA = b.CUENTA, BENEFI = b.BENEFI });
                return r > 0;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al agregar beneficio por rubro." + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Applies the same non-negative rule and account-plus-category match as the brand update.
        /// Here a rejected value returns false without logging.
        /// </summary>
        public async Task<bool> ModificarBeneficioXRubroAsync(BeneficioXRubroModel b)
        {
            try
            {
                if (b.BENEFI < 0)
                {
                    return false;
                }
                int r = await Environment.DB.connection.ExecuteAsync
                ("UPDATE BENEXRUB SET  CUENTA=@CUENTA, BENEFI=@BENEFI WHERE CUENTA=@CUENTA AND RUBRO=@RUBRO",
                    new { RUBRO = b.RUBRO, CUENTA = b.CUENTA, BENEFI = b.BENEFI });
                return r > 0;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al modificar el beneficio por rubro. " + ex.Message);

                return false;
            }
        }

        /// <summary>
        /// Gets the SQL text and parameters from Environment.Queries.Articulos, then copies the
        /// Dapper result into a new List. Any failure is logged and returns an empty list.
        /// </summary>
        public async Task<List<AtributosXArticuloModel>> ObtenerAtributosXArticuloAsync(string articulo)
        {
            try
            {
                var q = Environment.Queries.Articulos.QConsultarAtributosXArticuloWeb(articulo);
                IEnumerable<AtributosXArticuloModel> r = await Environment.DB.connection.QueryAsync<AtributosXArticuloModel>(q.Query, q.Parametros);
                var articuloModel = new List<AtributosXArticuloModel>();
                articuloModel.AddRange(r);
                return articuloModel;
            }
            catch (Exception ex)
            {
                MyLogger.logger.Error(ex, "Error al obtener el modelo de artículo. " + ex.Message);

                return new List<AtributosXArticuloModel>();
            }
            finally
            {
                // Runs after both success and a logged failure, so the shared connection is closed
                // whenever this method ends.
                Environment.DB.connection.Close();
            }
        }

        /// <summary>
        /// Prefixes the caller's condition with WHERE unless the text already contains that word in
        /// any letter case. For example, "CODIGO_ = 5" becomes " WHERE CODIGO_ = 5". An empty or
        /// whitespace condition reads the whole table. Only the first row is returned, or null when
        /// none match.
        /// </summary>
        public async Task<Marca> ObtenerMarcaAsync(string where = "")
        {
            if (!string.IsNullOrWhiteSpace(where) && !where.ToUpper().Contains("WHERE")) where = " WHERE " + where;
            return (await Environment.DB.connection.QueryAsync<Marca>
                ("SELECT CODIGO_,NOMBRE_ FROM MARCA" + where)).FirstOrDefault();
        }

        /// <summary>
        /// Returns every category from RUBROART with no filter or error handling.
        /// </summary>
        public async Task<IEnumerable<Rubro>> ObtenerRubrosAsync()
        {
            IEnumerable<Comunes.Models.Stock.Rubro> r = await Environment.DB.connection.QueryAsync<Comunes.Models.Stock.Rubro>
                ("SELECT CODIGO_,NOMBRE_ FROM RUBROART;");
            return r;
        }

        /// <summary>
        /// Subcategories use the columns R_SUBRUBRO and NOMBRE rather than CODIGO_/NOMBRE_, so the
        /// Subrubro model's mapping depends on those names.
        /// </summary>
        public async Task<IEnumerable<Subrubro>> ObtenerSubRubrosAsync()
        {
            IEnumerable<Comunes.Models.Stock.Subrubro> r = await Environment.DB.connection.QueryAsync<Comunes.Models.Stock.Subrubro>
                ("SELECT R_SUBRUBRO, NOMBRE FROM SUBRUBROART;");
            return r;
        }

        /// <summary>
        /// Same WHERE-prefix rule as ObtenerMarcaAsync, applied to SUBRUBROART. Returns the first
        /// match or null.
        /// </summary>
        public async Task<Subrubro> ObtenerSubRubroAsync(string where = "")
        {
            if (!string.IsNullOrWhiteSpace(where) && !where.ToUpper().Contains("WHERE")) where = " WHERE " + where;
            return (await Environment.DB.connection.QueryAsync<Subrubro>
                ("SELECT R_SUBRUBRO, NOMBRE FROM SUBRUBROART" + where)).FirstOrDefault();
        }

        /// <summary>
        /// Same WHERE-prefix rule, applied to RUBROART. Returns the first match or null.
        /// </summary>
        public async Task<Rubro> ObtenerRubroAsync(string where = "")
        {
            if (!string.IsNullOrWhiteSpace(where) && !where.ToUpper().Contains("WHERE")) where = " WHERE " + where;
            return (await Environment.DB.connection.QueryAsync<Rubro>
                ("SELECT CODIGO_, NOMBRE_ FROM RUBROART" + where)).FirstOrDefault();
        }

        /// <summary>
        /// Product types come from GRUPARTI and are read in full.
        /// </summary>
        public async Task<IEnumerable<TipoProducto>> ObtenerTiposAsync()
        {
            IEnumerable<TipoProducto> r =
                await Environment.DB.connection.QueryAsync<TipoProducto>("SELECT CODIGO_, NOMBRE_ FROM GRUPARTI;");
            return r;
        }

        /// <summary>
        /// Same WHERE-prefix rule, applied to GRUPARTI. Returns the first match or null.
        /// </summary>
        public async Task<TipoProducto> ObtenerTipoAsync(string where = "")
        {
            if (!string.IsNullOrWhiteSpace(where) && !where.ToUpper().Contains("WHERE")) where = " WHERE " + where;
            return (await Environment.DB.connection.QueryAsync<TipoProducto>
                ("SELECT CODIGO_,NOMBRE_ FROM GRUPARTI" + where)).FirstOrDefault();
        }
    }
}
