/*
 * Handles accounts (CUENTAS) for one Entorno: it saves an account and its images inside database
 * transactions, and it builds SELECT statements that list accounts, current-account balances and
 * account movements. Most query methods read a Dictionary of filter keys and turn each known key
 * into a WHERE fragment, either by joining strings or through SqlKata's FirebirdCompiler. They
 * then load the dictionary or the compiled named bindings into Environment.DB and run the text
 * through Environment.Query. Cuenta and TipoCuenta are created on first use from the same
 * Environment, and Tipo writes through to TipoCuenta. The async members instead take prebuilt SQL
 * from Environment.Queries.Cuentas and run it with Dapper on Environment.DB.connection.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using Dapper;
using SqlKata;
using SqlKata.Compilers;

using Comunes;

using BECue = BE_Cuentas;
using BESis = SylaVel;
using BEStock = BE_Stock;
using BETesoreria = BE_Tesoreria;
using BEVenta = BE_Ventas;
using BEQueries = BE_Queries;

namespace BE_Cuentas
{
    /// <summary>
    /// Keeps the environment plus the account and account-type records that the properties and
    /// Grabar work on; most query methods depend only on Environment, while ObtenerProximoNroXTipo
    /// and ExisteNroXTipo also read Tipo.
    /// </summary>
    public class BECuentas
    {        
        /// <summary>
        /// Shared by every call: it supplies DB (parameters, transactions, connection), Query,
        /// GetNumber, Usuario and the Queries helpers. It is set once in the constructor and handed
        /// to every record object built here.
        /// </summary>
        public BESis.Entorno Environment;

        /// <summary>
        /// Backing field for Cuenta; it stays null until the first read or until a caller assigns a
        /// record.
        /// </summary>
        private CUENTAS cuenta_;
        /// <summary>
        /// Backing field for TipoCuenta, filled on first read the same way as cuenta_.
        /// </summary>
        private TIPOCUENTA tipoCuenta_;

        /// <summary>
        /// Only stores the environment; Cuenta and TipoCuenta are not built until first accessed.
        /// </summary>
        public BECuentas(BESis.Entorno valEN)
        {
            Environment = valEN;
        }

        /// <summary>
        /// Reads through TipoCuenta, so the first access creates an empty TIPOCUENTA when none was
        /// assigned.
        /// </summary>
        public bool EsDeudor
        {
            get => TipoCuenta.ESDEUD_;
        }

        public string Caption
        {
            get
            {
                string sCaption = "";
                // A type number of 0 gives an empty caption; otherwise the caption is the type
                // name followed by " Nro:", e.g. a NOMBRE_ of CLIENTE gives "CLIENTE Nro:".
                if (TipoCuenta.NUMERO_ != 0)
                {
                    if (EsDeudor)
                    {
                        sCaption = TipoCuenta.NOMBRE_ + " Nro:";
                    }
                    else
                    {
                        sCaption = TipoCuenta.NOMBRE_ + " Nro:";
                    }
                }
                return sCaption.NNString();
            }

        }
        public CUENTAS Cuenta
        {
            // Creates an empty CUENTAS bound to Environment on first read. Assigning null only
            // resets it, and the next read builds a fresh record, so this getter never returns
            // null.
            get => cuenta_ ?? (cuenta_ = new CUENTAS(Environment));
            set => cuenta_ = value;
        }

        public TIPOCUENTA TipoCuenta
        {
            // Same lazy creation as Cuenta, for the account-type record that EsDeudor, Caption and
            // Tipo read.
            get => tipoCuenta_ ?? (tipoCuenta_ = new TIPOCUENTA(Environment));
            set => tipoCuenta_ = value;
        }


        /// <summary>
        /// The setter assigns NUMERO_ first and only then calls TipoCuenta.Validar, so Validar sees
        /// the new number.
        /// </summary>
        public short Tipo { get => TipoCuenta.NUMERO_; set { TipoCuenta.NUMERO_ = value; TipoCuenta.Validar(); } }

        /// <summary>
        /// Reads widen to int and writes narrow with a plain (short) cast, so a value outside the
        /// short range wraps instead of throwing unless checked arithmetic is enabled.
        /// </summary>
        public int Catego { get => Cuenta.CATEGO_; set => Cuenta.CATEGO_ = (short)value; }

        /// <summary>
        /// Adds, modifies or deletes Cuenta, as Opera says, and writes the optional log inside one
        /// transaction; it returns "OK" or the error message instead of throwing.
        /// </summary>
        public string Grabar(string Opera, LOGS Log)
        {
            try
            {
                Environment.DB.InicioTransaccion();
                // Progress is reported only when a background worker is attached to the
                // environment.
                if (Environment.Worker is not null) Environment.Worker.ReportProgress(0, "Continuando...");
                string strErr = "";
                // Opera must be exactly "NUEVO", "MODIFI" or "ELIMIN"; any other value changes no
                // account but still writes the log and commits.
                if (Opera == "NUEVO")
                {
                    // Each record method reports failure through its bool result and fills strErr;
                    // turning that into an exception sends control to the rollback in the catch
                    // block.
                    if (!Cuenta.Agregar(false, ref strErr)) throw new Exception("Problema al Agregar Cuenta: " + strErr);
                }
                else if (Opera == "MODIFI")
                {
                    if (!Cuenta.Modificar("", ref strErr)) throw new Exception("Problema al Modificar Cuenta: " + strErr);
                }
                else if (Opera == "ELIMIN")
                {
                    if (!Cuenta.Eliminar("", false, ref strErr)) throw new Exception("Problema al Eliminar Cuenta: " + strErr);
                }
                // Runs after the account change and before the commit, so a failure in GrabarLog
                // also rolls back the account change; a null Log skips this step.
                if (Log is object)
                {
                    Environment.GrabarLog(Log.CASOUS_, Log.OBSERV_, Log.PKNUME_, Log.PKTEXT_);
                }
                Environment.DB.FinTransaccion();
                return "OK";
            }

            catch (Exception ex)
            {
                // The exception message becomes the return value, so callers compare the result
                // with "OK" to detect failure.
                Environment.DB.RollbackTransaccion();
                return ex.Message;
            }
        }

        /// <summary>
        /// Inserts the image and then the IMG_CUENTAS row that links it to account numCta, both in
        /// one transaction, and reports the outcome as a bool.
        /// </summary>
        public bool GrabarImagenCuenta(int numCta, IMAGENES img, LOGS Log)
        {
            IMG_CUENTAS ximgcta = new(Environment);
            string Err = "";
            try
            {
                Environment.DB.InicioTransaccion();
                // The image is stored first because the link row copies img.NUMERO_ only after
                // img.Agregar has run; Log is passed to the image insert.
                if (!img.Agregar(false, ref Err, Log)) throw new Exception(Err);
                ximgcta.CUENTA_ = numCta;
                ximgcta.IMAGEN_ = img.NUMERO_;
                if (!ximgcta.Agregar(false, ref Err)) throw new Exception(Err);

                Environment.DB.FinTransaccion();
                return true;
            }
            catch (Exception)
            {
                // Any failure rolls back both inserts and only false reaches the caller; the text
                // left in Err is not returned.
                Environment.DB.RollbackTransaccion();
                return false;
            }
        }
        /// <summary>
        /// Removes the IMG_CUENTAS link and then the image in one transaction. Unlike
        /// GrabarImagenCuenta, a failure is rethrown wrapped after the rollback instead of being
        /// turned into false.
        /// </summary>
        public bool EliminarImagenCuenta(int numCta, IMAGENES img, LOGS Log) 
        {
            string Err = "";
            IMG_CUENTAS xImgCta = new(Environment);
            try
            {
                Environment.DB.InicioTransaccion();

                // The link row is identified by account and image number, so img must already
                // carry the NUMERO_ of the stored image.
                xImgCta.CUENTA_ = numCta;
                xImgCta.IMAGEN_ = img.NUMERO_;
                if (!xImgCta.Eliminar("", false, ref Err)) throw new Exception("Problema al eliminar la relacion IMG_CUENTAS. " + Err);

                if (!img.Eliminar("", false, ref Err, Log)) throw new Exception("Problema al eliminar la relacion IMG_CUENTAS. " + Err);

                Environment.DB.FinTransaccion();
                return true;
            }
            catch (Exception ex)
            {
                Environment.DB.RollbackTransaccion();
                // The original exception is kept as the inner exception, so the real cause of the
                // failure can still be read.
                throw new Exception("Error en EliminarImagenCuenta. ",ex);
            }
        }

        /// <summary>
        /// Lists MOVCTA movements joined to their account, filtered by whichever known keys appear
        /// in cp. Keys it does not know add no condition but are still imported as parameters. Any
        /// failure returns null instead of throwing.
        /// </summary>
        public DataTable ConsultarMovCRM(Dictionary<string, object> cp)
        {
            try
            {
                string strWhere = "";

                // Each known key appends an AND clause whose @ placeholder has the same name as
                // the key, so ImportParameters(cp) later supplies the value.
                foreach (string A in cp.Keys)
                {
                    // Zona
                    if (A == "ZONA")
                    {
                        strWhere += " AND MOVCTA.ZONA = @" + A;
                    }
                    // Sucursal
                    else if (A == "SUCURS")
                    {
                        strWhere += " AND MOVCTA.SUCURS = @SUCURS";
                    }
                    // CtaCte
                    else if (A == "CTACTE")
                    {
                        strWhere += " AND MOVCTA.CTACTE = @CTACTE";
                    }
                    // Fecha Desde
                    else if (A == "FECHAD")
                    {
                        // Revisar el tipo de BBDD para darle el formato correspondiente
                        string tipoBase = cp["TIPOBBDD"].NNString();
                        // FECHAD is a text date in day/month/year order, converted with the syntax
                        // of the engine named in cp["TIPOBBDD"]. That key must be present whenever
                        // FECHAD is, or the indexer throws and the method returns null; an engine
                        // name not listed adds no date filter.
                        switch (tipoBase)
                        {
                            case "MYSQL":         // MySql, MariaDB
                                strWhere += " AND MOVCTA.FECHA >= STR_TO_DATE(@FECHAD,\"%d/%m/%Y\")";
                                break;

                            case "FIREBIRD":         // Firebird
                                strWhere += " AND MOVCTA.FECHA >= CONVERT (@FECHAD,DATE)";
                                break;

                            case "POSTGRES":         // PostGres
                                strWhere += " AND MOVCTA.FECHA >= TO_DATE(@FECHAD,'DD/MM/YYYY')";
                                break;
                        }
                    }
                    // Fecha Hasta
                    else if (A == "FECHAH")
                    {
                        // Revisar el tipo de BBDD para darle el formato correspondiente
                        string tipoBase = cp["TIPOBBDD"].NNString();
                        // Same engine-dependent conversion as for FECHAD, used as an upper bound
                        // on MOVCTA.FECHA.
                        switch (tipoBase)
                        {
                            case "MYSQL":         // MySql, MariaDB
                                strWhere += " AND MOVCTA.FECHA <= STR_TO_DATE(@FECHAH,\"%d/%m/%Y\")";
                                break;

                            case "FIREBIRD":         // Firebird
                                strWhere += " AND MOVCTA.FECHA <= CONVERT (@FECHAH,DATE)";
                                break;

                            case "POSTGRES":         // PostGres
                                strWhere += " AND MOVCTA.FECHA <= TO_DATE(@FECHAH,'DD/MM/YYYY')";
                                break;
                        }
                    }
                    // Comprobante
                    else if (A == "COMPRO")
                    {
                        strWhere += " AND MOVCTA.COMPRO = @" + A;
                    }
                    // Vendedor
                    else if (A == "VENDE")
                    {
                        strWhere += " AND MOVCTA.VENDE = @" + A;
                    }
                    // Letra del comprobante, en mayusculas
                    else if (A == "LETRA")
                    {
                        // UPPER is applied to the bound value in SQL, so a lower-case letter in cp
                        // still matches the stored letter in upper case.
                        strWhere += " AND MOVCTA.LETRA = UPPER(@" + A + ")";
                    }
                    // Punto de venta
                    else if (A == "PUNTO")
                    {
                        strWhere += " AND MOVCTA.PUNTO = @" + A;
                    }
                    // Numero de comprobante
                    else if (A == "NUMCOMP")
                    {
                        strWhere += " AND MOVCTA.NUMCOMP = @" + A;
                    }
                    // Signo
                    else if (A == "SIGNOC")
                    {
                        strWhere += " AND MOVCTA.SIGNOC = @" + A;
                    }
                }
                // Every entry of cp, including TIPOBBDD and keys that matched nothing, is imported
                // as a command parameter before the SQL runs.
                Environment.DB.ImportParameters(cp);

                // preparamos la SQL final
                string strSQL = "";
                // MOVCTA is left-joined to COMPROBAN and then cross-joined with CUENTAS through
                // the comma. CUENTAS.NUMERO=MOVCTA.CTACTE in WHERE acts as that join's condition,
                // and strWhere always starts with AND so it can be appended directly.
                strSQL = "SELECT MOVCTA.ID, MOVCTA.COMPRA, MOVCTA.DEBE, MOVCTA.DESCRI, " +
                         "MOVCTA.FECHA, MOVCTA.HABER, MOVCTA.SALDO, MOVCTA.SUCURS, MOVCTA.VENTA, " +
                         "MOVCTA.SIGNOC, CUENTAS.NCUENT , CUENTAS.NUMERO " +
                         "FROM MOVCTA LEFT JOIN COMPROBAN ON MOVCTA.COMPROB=COMPROBAN.ID, CUENTAS " +
                         "WHERE CUENTAS.NUMERO=MOVCTA.CTACTE" + strWhere;

                // ejecutamos la consulta
                return Environment.Query(strSQL);
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Obtiene los datos de las cuentas coincidentes den la busqueda
        /// </summary>
        /// <param name="cp">Las condiciones a aplicar a la busqueda</param>
        /// <param name="tipoCta">0=Todas, 1=CLIENTE, 2=PROVEEDOR, 3=BANCOS, 4=CAJAS, 5=TARJETA, 6=RETENCION, 7=VARIOS, 8=DE LOS PROPIOS</param>
        public DataTable ConsultarCuentasOld(Dictionary<string, object> cp, int tipoCta = 0, int nOffSet = 0, int nFetch = -1)
        {
            // Builds the account search as raw SQL with an optional OFFSET/FETCH page; an nFetch
            // of -1 means no paging.
            DataTable tabla = new();
            try
            {
                string strWhere = "";

                // Agregamos los filtros exigidos por el tipo de cuenta
                strWhere = " WHERE (1=1)";
                // A tipoCta of 0 or below keeps all account types; the int is written straight
                // into the text as a number.
                if (tipoCta > 0)
                {
                    strWhere += " AND CUENTAS.TIPO=" + tipoCta + " ";
                }

                // preparamos el where de la busqueda
                foreach (string A in cp.Keys)
                {
                    // Numero de Cuenta 
                    if ((A ?? "") == "NUMERO")
                    {
                        // A NUMERO that NNInt32 reads as 0 adds no filter, although the value is
                        // still imported as a parameter later.
                        if (FuncionesComunes.NNInt32(cp["NUMERO"]) != 0) strWhere += " AND CUENTAS.NUMERO=@NUMERO";
                    }
                    // CKCLIE_BON
                    else if (A == "CKCLIE_BON")
                    {
                        // The search text is split on '+' and every word must appear in
                        // CTARTI.CKCLIE_BON: "ab+cd" gives CTARTI.CKCLIE_BON LIKE '%ab%' AND
                        // CTARTI.CKCLIE_BON LIKE '%cd%'. Single quotes are doubled because the
                        // words are written into the text rather than bound.
                        string buscarPor = cp["CKCLIE_BON"].ToString();
                        string[] palabras = buscarPor.Split('+');
                        string likes = palabras.Aggregate("", (current, c) => current + " CTARTI.CKCLIE_BON LIKE '%" + c.Replace("'", "''") + "%' AND");
                        // Each folded term ends with "AND", so cutting the last three characters
                        // removes only that word and leaves a trailing space inside the
                        // parentheses.
                        strWhere += " AND (" + likes.Substring(0, likes.Length - 3) + ")";
                    }
                    // Cuits
                    else if (A == "CUITAP")
                    {
                        // CUITAP and ACTIVO only test whether the key is present; their values
                        // never reach the WHERE text.
                        strWhere += " AND CUENTAS.CUIT <> ''";
                    }
                    else if (A == "ACTIVO")
                    {
                        strWhere += " AND CUENTAS.ACTIVO <> ''";
                    }
                    // DOBLE_RAMPA  o Gemelos
                    else if ((A ?? "") == "DOBLE_RAMPA")
                    {
                        // DOBLE_RAMPA also ignores its value and keeps only accounts whose NUMERO
                        // is negative.
                        strWhere += " AND CUENTAS.NUMERO < 0";
                    }
                    else if (A == "ABREVI_CLIENTE")
                    {
                        strWhere += " AND CUENTAS.ABREVI_CLIENTE LIKE @" + A + " ";
                    }
                    // SITUACION_CREDITO
                    else if ((A ?? "") == "SITCREDITO")
                    {
                        strWhere += " AND CUENTAS.SITCREDITO = @" + A + " ";
                    }
                    else if ((A ?? "") == "NROCUENTAS")
                    {
                        strWhere += " AND CUENTAS.NUMERO = @" + A + " ";
                    }
                    else
                    {
                        // Any other key is used as a CUENTAS column name, so it must pass
                        // EsNombreColumna. Otherwise an ArgumentException is thrown and then
                        // wrapped by the catch below.
                        if (!EsNombreColumna(A)) throw new ArgumentException("Filtro no valido: " + A);
                        strWhere += " AND CUENTAS." + A + " = @" + A + " ";
                    }
                }

                // Armamos la consulta SQL total
                string strSelect = "SELECT CUENTAS.NUMERO, CUENTAS.NCUENT, CUENTAS.DIREC,  CUENTAS.COD_POS, CUENTAS.CUIT, CUENTAS.SITCREDITO, " +
                          "CTARTI.DTO_FORMU_PRINCIO, CTARTI.DTO_FORMU_FINANCIERO, CTARTI.INCREMENTOPRECIO, CTARTI.INICIO_USO, CUENTAS.TELE1, " +
                          "CUENTAS.EMAIL, CTARTI.CONT1, CTARTI.CONT2, CTARTI.CONT4, OBSERV.OBSERV," +
                          "CUENTAS.ABREVI_CLIENTE ";
                string strFrom = "FROM CUENTAS " +
                          "LEFT JOIN CTARTI ON CUENTAS.NUMERO = CTARTI.NUMERO " +
                          "LEFT JOIN COND_VTA ON CUENTAS.CONDVTA = COND_VTA.CODIGO " +
                          "LEFT JOIN OBSERV ON OBSERV.INTERNO=CUENTAS.NUMERO" +
                          strWhere +
                          " ORDER BY CUENTAS.NCUENT";
                string strSQL = "";

                // paginamos si se pidio una cantidad de registros
                if (nFetch != -1)
                {
                    // OFFSET/FETCH is appended after ORDER BY, so nOffSet 200 with nFetch 100
                    // returns the 201st to 300th rows by NCUENT. COUNT(*) OVER () adds the full
                    // match count to every returned row as TOTALREG.
                    string limitSQL = " OFFSET {0} ROWS FETCH NEXT {1} ROWS ONLY";
                    strSelect += ", COUNT(*) OVER () AS TOTALREG ";
                    strSQL = strSQL + strSelect + strFrom + string.Format(limitSQL, nOffSet.ToString(), nFetch.ToString());
                }
                else
                {
                    strSQL = strSQL + strSelect + strFrom;
                }

                Environment.DB.ImportParameters(cp);
                // ejecutamos la consulta
                tabla = Environment.Query(strSQL);
            }
            catch (Exception a)
            {
                // Wraps every failure, including the ArgumentException for a bad key; the inner
                // exception holds the cause.
                throw new Exception("Error en ConsultarCuentas, ", a);
            }
            return tabla;
        }


        /// <summary>
        /// Accepts names such as CUIT or DTO_ADI. It rejects null or empty names, names starting
        /// with a digit or underscore, and any name with spaces, dots, quotes or other symbols
        /// apart from '_' and '$'.
        /// </summary>
        private static bool EsNombreColumna(string nombre)
        {
            return !string.IsNullOrEmpty(nombre) && char.IsLetter(nombre[0])
                && nombre.All(c => char.IsLetterOrDigit(c) || c == '_' || c == '$');
        }

        // Consulta de solo lectura de Clientes
        public DataTable ConsultarClientes()
        {
            try
            {
                // Builds a fixed query with SqlKata for accounts of TIPO 1 with many left joins,
                // ordered by NCUENT; the Firebird compiler sets the SQL dialect of the compiled
                // text.
                FirebirdCompiler compiler = new();

                // regla 1: Creamos el objeto Query y establecemos la tabla a utilizar en este caso será CUENTAS
                Query query = new("CUENTAS");

                // agregamos todos los campos a recuperar, en este caso solo algunos
                query.SelectRaw(@"CUENTAS.NUMERO, CUENTAS.NCUENT, CUENTAS.NOT1, CTARTIPRECIOS.ENNOTA, CUENTAS.COD_POS,                
                CUENTAS.TELE1, CUENTAS.CONDVTA, CUENTAS.CKCLIE_BON, CUENTAS.DTO, CUENTAS.DTO_ADI,
                CUENTAS.NOTAFACT, CUENTAS.OCULTO1, CUENTAS.ACTIVO, CUENTAS.CPA,
                CUENTAS.ESCONSUMIDOR, CUENTAS.PLAZO, CUENTAS.RIESGO, CUENTAS.REGIVA, CUENTAS.RG1817, 
                CUENTAS.SITCREDITO, CUENTAS.SALDO, CUENTAS.SUSPENDIDO, CTARTI2.CONT3, CTARTI2.CONT4,
                CTARTI2.RETENIBB, CTARTI2.RETENIVA, CTARTI2.RETENGAN, CTARTI.MUESTRACTASFD, 
                CTARTI.ENVIAMAILFACTURA, OBSERV.OBSERV, OBSERV.IDCORREOFACTURA, OBSERV.CORREOS_COMERCIAL, CTARTI.CONT3, CTARTI.CONT4");

                // The literal 1 becomes a named binding in the compiled SQL, which is why
                // NamedBindings are imported before the query runs.
                query.Where("CUENTAS.TIPO", 1);

                // agregamos las reglas de join
                query.Join("CTARTIPRECIOS", "CUENTAS.NUMERO", "CTARTIPRECIOS.NUMERO", "=", "left")
                     .Join("CTARTI2", "CUENTAS.NUMERO", "CTARTI2.NUMERO", "=", "left")
                     .Join("CTARTI", "CUENTAS.NUMERO", "CTARTI.NUMERO", "=", "left")
                     .Join("OBSERV", "CUENTAS.NUMERO", "OBSERV.INTERNO", "=", "left")
                     .Join("CONDFINAPRECIO", "CUENTAS.NUMERO", "CONDFINAPRECIO.NUMERO", "=", "left")
                     .Join("COND_VTA", "CUENTAS.CONDVTA", "COND_VTA.CODIGO", "=", "left")
                     .Join("RIESGO", "CUENTAS.NUMERO", "RIESGO.CUENTA", "=", "left")
                     .Join("CLAVE", "CUENTAS.NUMERO", "CLAVE.CUENTA", "=", "left")
                     .Join("COND_ESTADO", "CUENTAS.ES_ULTIC", "COND_ESTADO.CODIGO", "=", "left")
                     .Join("TRANSPOR", "CUENTAS.TRANSPOR", "TRANSPOR.NUMERO", "=", "left")
                     .Join("PROVINCI", "CUENTAS.CODPROV", "PROVINCI.CODPROVI", "=", "left")
                     .Join("PAISES", "CUENTAS.PAIS", "PAISES.CODPAIS", "=", "left")
                     .Join("TIPO_CTA", "CUENTAS.TIPO", "TIPO_CTA.ID", "=", "left")
                     .Join("EMP_TRANS", "CUENTAS.TRANSPOR", "EMP_TRANS.NUMERO", "=", "left")
                     .Join("VENDEDORES", "CUENTAS.VENDEDOR", "VENDEDORES.CODIGO", "=", "left")
                     .Join("CATEGORIAS", "CUENTAS.CATEGO", "CATEGORIAS.CODIGO", "=", "left");

                // ordenamos la lista por nombre
                query.OrderBy(new string[] { "CUENTAS.NCUENT" });

                // compilamos la consulta a SQL
                SqlResult resultado = compiler.Compile(query);
                string sql = resultado.Sql;

                // cargamos los parametros a utilizar y completamos los parametros de la consulta
                Environment.DB.ImportParameters(resultado.NamedBindings);

                // ejecutamos la consulta
                return Environment.Query(sql);
            }
            catch (Exception a)
            {
                // Failures are logged rather than rethrown, so the caller receives null on any
                // error.
                Comunes.MyLogger.logger.Error("BECuentas > ConsultarClientes:", a);
            }
            return null;
        }


        // Consultas para obtener todos las posibles relaciones a SELECT SQL
        public DataTable ObtenerSelectSql3()
        {
            // Counts the rows of FORMULAS_TABLA_CURVADO and labels the count with fixed text in
            // NOMBRE_ESTRUCTURA; a failure is logged and returns null.
            try
            {
                FirebirdCompiler compiler = new();

                // creamos la consulta
                Query query = new("FORMULAS_TABLA_CURVADO");

                // seleccionamos el conteo de la consulta
                query.SelectRaw("COUNT (*) AS CANTIDAD, 'Numero de Formulas: FORMULAS_TABLA_CURVADO' AS NOMBRE_ESTRUCTURA");

                // la agrupamos por el nombre de la estructura
                query.GroupByRaw("NOMBRE_ESTRUCTURA");

                // compilamos la sintaxis SELECT SQL
                SqlResult resultado = compiler.Compile(query);
                string sql = resultado.Sql;

                // cargamos los parametros a utilizar y completamos los parametros de la consulta
                Environment.DB.ImportParameters(resultado.NamedBindings);

                // ejecutamos la consulta
                return Environment.Query(sql);
            }
            catch (Exception a)
            {
                Comunes.MyLogger.logger.Error("BECuentas > ObtenerSelectSql3:", a);
                return null;
            }
        }

        public DataTable ObtenerSelectSql1o2(bool esSelectSql2 = false)
        {
            try
            {
                FirebirdCompiler compiler = new();

                // creamos la consulta
                Query query = new("FORMULAS_TABLA_CURVADO");

                // Both branches query the same table and differ only in the label returned in
                // NOMBRE_ESTRUCTURA.
                if (esSelectSql2)
                {
                    query.SelectRaw("COUNT(*) AS CANTIDAD, 'Numero Tablas' AS NOMBRE_ESTRUCTURA");
                }
                else
                {
                    // seleccionamos el conteo de la consulta
                    query.SelectRaw("COUNT (*) AS CANTIDAD, 'Numero Columnas: CUENTAS' AS NOMBRE_ESTRUCTURA");
                }

                // la agrupamos por el nombre de la estructura
                query.GroupByRaw("NOMBRE_ESTRUCTURA");

                // compilamos la sintaxis SELECT SQL
                SqlResult resultado = compiler.Compile(query);
                string sql = resultado.Sql;

                // cargamos los parametros a utilizar y completamos los parametros de la consulta
                Environment.DB.ImportParameters(resultado.NamedBindings);

                // ejecutamos la consulta
                return Environment.Query(sql);
            }
            catch (Exception a)
            {
                Comunes.MyLogger.logger.Error("BECuentas > ObtenerSelectSql3:", a);
                return null;
            }
        }

        // consulta SELECT SQL para devolver los datos de tabla CUENTAS
        public DataRow ObtenerSelectSql(int idcliente)
        {
            // Returns one row for account idcliente with fields from CUENTAS, CTARTIPRECIOS,
            // CTARTI2 and OBSERV; idcliente is bound as a parameter by SqlKata, not written into
            // the text.
            try
            {
                // creamos el compilador para traducir la consulta
                FirebirdCompiler compiler = new FirebirdCompiler();

                // creamos la consulta
                Query query = new Query("CUENTAS");

                // definimos que campos queremos obtener
                query.SelectRaw("CUENTAS.NUMERO, CUENTAS.NCUENT, CUENTAS.DIREC,  CUENTAS.COD_POS, CUENTAS.CUIT, CUENTAS.SITCREDITO, CTARTIPRECIOS.DTO_FORMU_PRINCIO, " +
                                "CTARTIPRECIOS.DTO_FORMU_FINANCIERO, CTARTIPRECIOS.INCREMENTOPRECIO, CTARTIPRECIOS.INICIO_USO, CUENTAS.TELE1, " +
                                "CUENTAS.EMAIL, CTARTI2.CONT1, CTARTI2.CONT2, CTARTI2.CONT4, OBSERV.OBSERV");

                query.Join("CTARTIPRECIOS", "CUENTAS.NUMERO", "CTARTIPRECIOS.NUMERO", "=", "left")
                     .Join("CTARTI2", "CUENTAS.NUMERO", "CTARTI2.NUMERO", "=", "left")
                     .Join("OBSERV", "CUENTAS.NUMERO", "OBSERV.INTERNO", "=", "left");

                // seleccionamos la cuenta cuyo id sea el enviado en los parametros
                query.Where("CUENTAS.NUMERO", idcliente);

                // compilamos la sintaxis SELECT SQL
                SqlResult resultado = compiler.Compile(query);
                string sql = resultado.Sql;

                // cargamos los parametros a utilizar y completamos los parametros de la consulta
                Environment.DB.ImportParameters(resultado.NamedBindings);

                // ejecutamos la consulta
                return Environment.Query(sql).Rows[0];

            }
            catch (Exception e)
            {
                // When no account matches, Rows[0] throws and ends up here, so null means either
                // no such account or some other failure.
                Comunes.MyLogger.logger.Error("BECuentas > ObtenerSelectSql: ", e);
                return null;
            }
        }

        /// <summary>
        /// Obtiene los datos de las cuentas coincidentes den la busqueda
        /// </summary>
        /// <param name="cp">Las condiciones a aplicar a la busqueda</param>
        /// <param name="tipoCta">0=Todas, 1=CLIENTE, 2=PROVEEDOR, 3=BANCOS, 4=CAJAS, 5=TARJETA, 6=RETENCION, 7=VARIOS, 8=DE LOS PROPIOS</param>
        public DataTable ConsultarCuentas(
            Dictionary<string, object> cp,
            /* 0=Todas, 1=CLIENTE, 2=PROVEEDOR, 3=BANCOS, 4=CAJAS, 5=TARJETA, 6=RETENCION, 7=VARIOS, 8=DE LOS PROPIOS */
            int tipoCta = 0,
            bool SoloCantidad = false,
            int nroPagina = 0,
            int nRegistros = 100            
            )
        {
            // Builds the account search with SqlKata from cp and tipoCta. SoloCantidad swaps the
            // column list for a single CANTIDAD count. A non-zero nroPagina pages the full listing
            // through ForPage, e.g. page 3 with nRegistros 100 skips 200 rows and returns up to
            // 100, while page 0 returns every row.
            DataTable tabla = new();
            try
            {
                FirebirdCompiler compiler = new();

                // All joins are added before any filter so that conditions can refer to joined
                // tables, such as the type filter on TIPO_CTA.ID.
                Query query = new Query("CUENTAS").
                        Join("CTARTIPRECIOS", "CUENTAS.NUMERO", "CTARTIPRECIOS.NUMERO", "=", "left").
                        Join("CTARTI2", "CUENTAS.NUMERO", "CTARTI2.NUMERO", "=", "left").
                        Join("CTARTI", "CUENTAS.NUMERO", "CTARTI.NUMERO", "=", "left").
                        Join("OBSERV", "CUENTAS.NUMERO", "OBSERV.INTERNO", "=", "left").
                        Join("CONDFINAPRECIO", "CUENTAS.NUMERO", "CONDFINAPRECIO.NUMERO", "=", "left").
                        Join("COND_VTA", "CUENTAS.CONDVTA", "COND_VTA.CODIGO", "=", "left").
                        Join("RIESGO", "CUENTAS.NUMERO", "RIESGO.CUENTA", "=", "left").
                        Join("CLAVE", "CUENTAS.NUMERO", "CLAVE.CUENTA", "=", "left").
                        Join("COND_ESTADO", "CUENTAS.ES_ULTIC", "COND_ESTADO.CODIGO", "=", "left").
                        Join("TRANSPOR", "CUENTAS.TRANSPOR", "TRANSPOR.NUMERO", "=", "left").
                        Join("PROVINCI", "CUENTAS.CODPROV", "PROVINCI.CODPROVI", "=", "left").
                        Join("PAISES", "CUENTAS.PAIS", "PAISES.CODPAIS", "=", "left").
                        Join("TIPO_CTA", "CUENTAS.TIPO", "TIPO_CTA.ID", "=", "left").
                        Join("EMP_TRANS", "CUENTAS.TRANSPOR", "EMP_TRANS.NUMERO", "=", "left").
                        Join("VENDEDORES", "CUENTAS.VENDEDOR", "VENDEDORES.CODIGO", "=", "left").
                        Join("CATEGORIAS", "CUENTAS.CATEGO", "CATEGORIAS.CODIGO", "=", "left");


                // Agregamos los filtros exigidos por el tipo de cuenta
                query.When((tipoCta > 0), q => q.Where("TIPO_CTA.ID", tipoCta));

                // preparamos el where de la busqueda
                foreach (string A in cp.Keys)
                {
                    // Numero de Cuenta 
                    if ((A ?? "") == "NUMERO")
                    {
                        // When adds the Where only if its condition holds, so a NUMERO that
                        // NNInt32 reads as 0 keeps all accounts; when it does apply, the original
                        // object from cp is the bound value.
                        query.When(FuncionesComunes.NNInt32(cp["NUMERO"]) != 0, q => q.Where("CUENTAS.NUMERO", cp[A]));
                    }
                    // el tipo de cuenta ya viene en tipoCta
                    else if ((A ?? "") == "TIPOCTA")
                    {
                        // TIPOCTA is skipped because the type filter comes from the tipoCta
                        // argument; without this line it would fall into the else branch as a
                        // CUENTAS.TIPOCTA condition.
                        continue;
                    }
                    // REP_XML
                    else if ((A ?? "") == "REP_XML")
                    {
                        // A null REP_XML adds nothing. Otherwise each '+'-separated word must
                        // occur in NCUENT, e.g. "JUAN+PEREZ" adds one LIKE '%JUAN%' and one LIKE
                        // '%PEREZ%', with both patterns bound as parameters.
                        if (cp[A] is null) continue;
                        foreach (string str in FuncionesComunes.NNString(cp[A]).Split('+'))
                            query.WhereLike("CUENTAS.NCUENT", "%" + str + "%");
                    }
                    else
                    {
                        // Every other key becomes an equality on the CUENTAS column of the same
                        // name, e.g. key CUIT gives CUENTAS.CUIT compared with its bound value.
                        query.Where("CUENTAS." + A, cp[A]);
                    }
                }

                // si solo queremos el conteo hacemos esta consulta
                if (SoloCantidad == true)
                {
                    // The count query keeps the same joins and filters but has no ORDER BY and no
                    // paging.
                    query.SelectRaw("COUNT (CUENTAS.NUMERO) AS CANTIDAD");
                }
                // caso contrario hacemos la consulta completa
                else
                {
                    // colocamos los campos a recuperar en la tabla
                    query.SelectRaw("CUENTAS.NUMERO, CUENTAS.NCUENT, CUENTAS.ABREVI_CLIENTE, CUENTAS.DIREC,  CUENTAS.COD_POS, CUENTAS.CUIT, CUENTAS.DIPLOMCUIT, " +
                                      "CUENTAS.SITCREDITO, CUENTAS.PLAZO, CUENTAS.EMAIL")
                         .Select(new string[] { "CTARTIPRECIOS.DTO_FORMU_PRINCIO", "CTARTIPRECIOS.DTO_FORMU_FINANCIERO", "CTARTIPRECIOS.INCREMENTOPRECIO",
                                                "CTARTIPRECIOS.INICIO_USO", "CUENTAS.TELE1", "COND_VTA.DESCRI", "CTARTI2.CONT1", "CTARTI2.CONT2",
                                                "CTARTI2.CONT3", "CTARTI2.CONT4", "OBSERV.OBSERV", "CONDFINAPRECIO.CONDFINAPRECIO",
                                                "CONDFINAPRECIO.CONDFINAPRECIO02", "RIESGO.RIESGO", "RIESGO.SALDO_USD", "RIESGO.SALDO" })
                         .SelectRaw("RIESGO.SALDO_MON3, TRANSPOR.NOMBRE, CUENTAS.INGRBRUTOS, CUENTAS.DIRCORREO, CUENTAS.FACTURACION_ELECTRONICA, " +
                                      "CUENTAS.ATENCION, PAISES.NOMPAIS, CUENTAS.CPA, CONDFINAPRECIO.CONDFINAPRECIO03");

                    // REGIMEN_IVA is joined only for the full listing, adding its DISCRI_1 column
                    // to the result.
                    query.LeftJoin("REGIMEN_IVA", "CUENTAS.REGIVA", "REGIMEN_IVA.ID", "=").Select(new string[] { "REGIMEN_IVA.DISCRI_1" });

                    // ordenamos la lista por nombre
                    query.OrderBy(new string[] { "CUENTAS.NCUENT" });

                    // hacemos una paginacion obteniendo una cantidad limitada de registros
                    if (nroPagina != 0) query.ForPage(nroPagina, nRegistros);
                }


                // compilamos la consulta a SQL
                SqlResult resultado = compiler.Compile(query);
                string sql = resultado.Sql;

                // cargamos los parametros a utilizar y completamos los parametros de la consulta
                Environment.DB.ImportParameters(resultado.NamedBindings);

                // ejecutamos la consulta
                tabla = this.Environment.Query(sql);
            }
            catch (Exception a)
            {
                // Failures are wrapped and rethrown here, unlike the CRM and current-account
                // queries, which return null.
                throw new Exception("Error en ConsultarCuentas, ", a);
            }
            return tabla;
        }

        /// <summary>
        /// Obtiene los datos de las cuentas coincidentes den la busqueda de cuenta corrientes
        /// </summary>
        /// <param name="cp">Las condiciones a aplicar a la busqueda</param>
        /// <param name="EsDeuda">Indica si es cliente</param>
        /// <param name="PorAte">Mostrar cuenta economica y financiera</param>
        public DataTable ConsultarCuentasCorrientes(Dictionary<string, object> cp, bool EsDeuda = true, bool PorAte = false, int MonedaOpcional = 0, string ExcluSucu = "", int DiasVence = 0, bool ConMarca = false)
        {
            // Reads the filters from cp into locals first, then assembles three pieces: strWhere
            // (account and movement conditions), strWhereSum (conditions appended last in the
            // summed listing) and strWhere1 (an extra CIERRES join). The shape of the SQL is
            // chosen by NROCTACTE, EsDeuda and ANIO_ANTERIOR. Filter values are written into the
            // text after conversion rather than bound.
            try
            {
                string sql = "";
                string strWhere = "";
                string strWhereSum = "";
                string strWhere1 = "";
                int nSoloDos = 0;
                int nSucursal = 0;
                int nCategoria = 0;
                decimal nLimite = 0;
                decimal SaldoUSD = 0;
                int nTipoCue = 0;
                int nMoneda = 0;
                string sFechaDeDesde = "";
                string sFechaDeHasta = "";
                int nVendedor = 0;
                int nCenCos = 0;
                int nSaldoFac = 0;
                int nDivision = 0;
                int nRegIva = 0;

                bool bconListaBlanca = false;
                bool bDiaMar = false;
                bool bCondChaque = false;
                bool bMonedaOpcional = false;
                bool bPorFecha = false;
                bool bPorAteFin = false;
                bool wPorFec = false;

                // Returns " AND (column)" for the column passed in, or " AND (MOVCTA.FECHA)" when
                // POR_FEC is set; callers then append the comparison and a quoted date. It reads
                // wPorFec at call time, so it reflects POR_FEC only after the key loop below has
                // run.
                string FechaDeCorte(string fecAsi)
                {
                    if (!wPorFec)
                    {
                        return " AND (" + fecAsi + ")";
                    }
                    return " AND (MOVCTA.FECHA)";
                }

                bool bAnioAnterior = false;

                // Only the keys listed here are read and any other key is ignored; nothing from cp
                // is imported as a parameter in this method.
                foreach (string A in cp.Keys)
                {
                    if ((A ?? "") == "SUCURSAL")
                    {
                        nSucursal = FuncionesComunes.NNInt32(cp["SUCURSAL"]);
                    }
                    else if ((A ?? "") == "CENCOS")
                    {
                        nCenCos = FuncionesComunes.NNInt32(cp["CENCOS"]);
                    }
                    else if ((A ?? "") == "CATEGORIA")
                    {
                        nCategoria = FuncionesComunes.NNInt32(cp["CATEGORIA"]);
                    }
                    else if ((A ?? "") == "LIMITE")
                    {
                        nLimite = FuncionesComunes.NNDecimal(cp["LIMITE"]);
                    }
                    else if ((A ?? "") == "SALDOUSD")
                    {
                        SaldoUSD = FuncionesComunes.NNDecimal(cp["SALDOUSD"]);
                    }
                    else if ((A ?? "") == "TIPOCUE")
                    {
                        nTipoCue = FuncionesComunes.NNInt32(cp["TIPOCUE"]);
                    }
                    else if ((A ?? "") == "ZONA")
                    {
                        // The ZONA entry is stored in nMoneda, which later filters CUENTAS.CPA or
                        // CUENTAS.ZONA depending on PorAte.
                        nMoneda = FuncionesComunes.NNInt32(cp["ZONA"]);
                    }
                    else if ((A ?? "") == "FECHA_DE_DESDE")
                    {
                        // Only the date part is kept and it is quoted in month/day/year order,
                        // e.g. the fifth of March is written '03/05/' followed by the year.
                        sFechaDeDesde = "'" + FuncionesComunes.NNDateTime(cp["FECHA_DE_DESDE"]).Date.ToString("MM/dd/yyyy") + "'";
                    }
                    else if ((A ?? "") == "FECHA_DE_HASTA")
                    {
                        sFechaDeHasta = "'" + FuncionesComunes.NNDateTime(cp["FECHA_DE_HASTA"]).Date.ToString("MM/dd/yyyy") + "'";
                    }
                    else if ((A ?? "") == "VENDEDOR")
                    {
                        nVendedor = FuncionesComunes.NNInt32(cp["VENDEDOR"]);
                    }
                    else if ((A ?? "") == "FAC_SALDO")
                    {
                        nSaldoFac = FuncionesComunes.NNInt32(cp["FAC_SALDO"]);
                    }
                    else if ((A ?? "") == "DIVISION")
                    {
                        nDivision = FuncionesComunes.NNInt32(cp["DIVISION"]);
                    }
                    else if ((A ?? "") == "RG1361")
                    {
                        nRegIva = FuncionesComunes.NNInt32(cp["RG1361"]);
                    }
                    else if ((A ?? "") == "NROCTACTE")
                    {
                        bconListaBlanca = FuncionesComunes.NNBoolean(cp["NROCTACTE"]);
                    }
                    else if ((A ?? "") == "DIA_MAR")
                    {
                        bDiaMar = FuncionesComunes.NNBoolean(cp["DIA_MAR"]);
                    }
                    else if ((A ?? "") == "CON_CREDITO")
                    {
                        bCondChaque = FuncionesComunes.NNBoolean(cp["CON_CREDITO"]);
                    }
                    else if ((A ?? "") == "MONEDA")
                    {
                        bMonedaOpcional = FuncionesComunes.NNBoolean(cp["MONEDA"]);
                    }
                    else if ((A ?? "") == "POR_FECHA")
                    {
                        bPorFecha = FuncionesComunes.NNBoolean(cp["POR_FECHA"]);
                    }
                    else if ((A ?? "") == "POR_ATEFIN")
                    {
                        bPorAteFin = FuncionesComunes.NNBoolean(cp["POR_ATEFIN"]);
                        // nSoloDos mirrors POR_ATEFIN as 1 or 0 and becomes the second argument of
                        // the balance procedures unless it is replaced by NULL.
                        nSoloDos = FuncionesComunes.NNInt32(FuncionesComunes.IIf(bPorAteFin, 1, 0));
                    }
                    else if ((A ?? "") == "ANIO_ANTERIOR")
                    {
                        bAnioAnterior = FuncionesComunes.NNBoolean(cp["ANIO_ANTERIOR"]);
                    }
                    else if ((A ?? "") == "POR_FEC")
                    {
                        wPorFec = FuncionesComunes.NNBoolean(cp["POR_FEC"]);
                    }
                }

                // A positive nSucursal filters by branch, while -2 and -3 choose fixed conditions
                // instead; each of these three assignments replaces strWhere, which is still empty
                // at this point.
                if (nSucursal > 0)
                {
                    strWhere = " AND CUENTAS.SUCURS = " + nSucursal;
                }

                if (nSucursal == -2)
                {
                    strWhere = " AND CUENTAS.ESPROPIO = 1";
                }

                if (nSucursal == -3)
                {
                    strWhere = " AND CUENTAS.ALCUIT = 'X'";
                }

                // Filtro de CATEGORIA
                if (nCategoria != 0)
                {
                    // The category condition is added only for the summed listing; otherwise
                    // nCategoria reaches the balance procedure as an argument.
                    if (bconListaBlanca)
                    {
                        strWhere = (string.IsNullOrEmpty(strWhere) ? "" : strWhere + " ") + " AND CUENTAS.CATEGO = " + nCategoria;
                    }
                }

                // Filtro de Fecha
                if (!string.IsNullOrEmpty(sFechaDeHasta))
                {
                    if (bconListaBlanca)
                    {
                        strWhere = (string.IsNullOrEmpty(strWhere) ? "" : strWhere + " ");
                        // With DIA_MAR the cut-off compares MOVCTA.VTOREAL; otherwise FechaDeCorte
                        // uses CUENTAS.FECHA_ULT_COMP, or MOVCTA.FECHA when POR_FEC is set.
                        strWhere = strWhere + (bDiaMar ? " AND MOVCTA.VTOREAL" : FechaDeCorte("CUENTAS.FECHA_ULT_COMP")) + " <= " + sFechaDeHasta;
                    }
                }

                // Filtro de limite de credito
                if (nLimite != decimal.Zero)
                {
                    // In the summed listing the credit limit must match exactly and goes into
                    // strWhereSum; elsewhere it is a lower bound on CREDMAX.
                    if (bconListaBlanca)
                    {
                        strWhereSum = " AND CUENTAS.CREDMAX = " + nLimite;
                    }
                    else
                    {
                        strWhere = (string.IsNullOrEmpty(strWhere) ? "" : strWhere + " ") + " AND (CUENTAS.CREDMAX >= " + nLimite + ")";
                    }
                }

                // Same split for the dollar balance: an exact match in strWhereSum for the summed
                // listing, a minimum on SALDO_USD otherwise.
                if (SaldoUSD != decimal.Zero)
                {
                    if (bconListaBlanca)
                    {
                        strWhereSum = (string.IsNullOrEmpty(strWhereSum) ? " " : strWhereSum + " ") + " AND CUENTAS.SALDO_USD = " + SaldoUSD;
                    }
                    else
                    {
                        strWhere = (string.IsNullOrEmpty(strWhere) ? "" : strWhere + " ") + " AND (CUENTAS.SALDO_USD >= " + SaldoUSD + ")";
                    }
                }

                if (bCondChaque)
                {
                    if (bconListaBlanca)
                    {
                        strWhereSum = (string.IsNullOrEmpty(strWhereSum) ? " " : strWhereSum + " ") + " AND CUENTAS.CONDCHAQUE = 1";
                    }
                    else
                    {
                        strWhere = (string.IsNullOrEmpty(strWhere) ? "" : strWhere + " ") + " AND CUENTAS.CONDCHAQUE = 1";
                    }
                }

                // Filtro de VENDEDOR
                if (nVendedor != 0)
                {
                    strWhere = (string.IsNullOrEmpty(strWhere) ? "" : strWhere + " ") + " AND CUENTAS.VENDEDOR = " + nVendedor;
                }

                if (nTipoCue != 0)
                {
                    strWhere = (string.IsNullOrEmpty(strWhere) ? "" : strWhere + " ") + " AND CUENTAS.TIPO = " + nTipoCue;
                }

                if (nSaldoFac != 0)
                {
                    strWhere = (string.IsNullOrEmpty(strWhere) ? "" : strWhere + " ") + " AND CUENTAS.SALDO >= " + nSaldoFac;
                }

                // The non-short-circuit & on two bools evaluates both sides but gives the same
                // result as &&.
                if (nMoneda != 0 & EsDeuda)
                {
                    if (PorAte)
                    {
                        strWhere = (string.IsNullOrEmpty(strWhere) ? "" : strWhere + " ") + " AND CUENTAS.CPA = " + nMoneda;
                    }
                    else
                    {
                        strWhere = (string.IsNullOrEmpty(strWhere) ? "" : strWhere + " ") + " AND CUENTAS.ZONA = " + nMoneda;
                    }
                }

                // Filtro de centro de costos
                if (nCenCos != 0)
                {
                    strWhere = strWhere + (!string.IsNullOrEmpty(strWhere) ? " " : "") + " AND (CUENTAS.CENCOS = " + nCenCos + ")";
                }

                // los usuarios que no son root no ven las cuentas ocultas
                if (!Environment.Usuario.ESROOT_)
                {
                    strWhere = strWhere + (string.IsNullOrEmpty(strWhere) ? "" : " ") + " AND CUENTAS.OCULTO1 = 0";
                }

                // Filtro de Agente de Percepcion
                if (!bPorFecha || !bPorAteFin)
                {
                    // Runs unless both POR_FECHA and POR_ATEFIN are set, and only for the summed
                    // listing; PERCEP_CUENTA must be 1 when POR_ATEFIN is true and 0 otherwise.
                    if (bconListaBlanca)
                    {
                        strWhere = (string.IsNullOrEmpty(strWhere) ? "" : strWhere + " ") + " AND CUENTAS.PERCEP_CUENTA = " + (bPorAteFin ? 1 : 0) + " ";
                    }
                }

                if (nDivision != 0)
                {
                    if (bconListaBlanca)
                    {
                        strWhere = (string.IsNullOrEmpty(strWhere) ? "" : strWhere + " ") + " AND CUENTAS.DIVISION = " + nDivision + " ";
                    }
                }

                // Filtro de Tipo de Regimen IIBB
                if (nRegIva != 0 && nRegIva != 0)
                {
                    strWhere = (string.IsNullOrEmpty(strWhere) ? "" : strWhere + " ") + " AND CUENTAS.RG1361 = " + nRegIva + " ";
                }

                // Filtro de MONEDA
                if (bMonedaOpcional)
                {
                    // With MONEDA set, movements are limited through an inner join to CIERRES rows
                    // whose MONEDA and MONORI both equal MonedaOpcional.
                    strWhere1 = " INNER JOIN CIERRES ON (CIERRES.CTACTE = MOVCTA.CTACTE AND CIERRES.MONEDA = " + FuncionesComunes.NNString(MonedaOpcional) +
                                " AND CIERRES.MONORI = " + FuncionesComunes.NNString(MonedaOpcional) + ")";
                }
                else
                {
                    // Without MONEDA, the argument is forced to 1 before it is passed to the
                    // balance procedures.
                    MonedaOpcional = 1;
                }

                string strDivision = "";
                string strExcluSucu = null;
                int nI = 0;

                strExcluSucu = FuncionesComunes.Trim(ExcluSucu);
                nI = 0;
                strDivision = "";

                if (!string.IsNullOrEmpty(FuncionesComunes.Trim(ExcluSucu)))
                {
                    // ExtractValor takes strExcluSucu by reference, and each value it returns adds
                    // CIERRES.ZONA <> value. The loop stops when the text is empty or after ten
                    // values (nI from 0 to 9).
                    while (!string.IsNullOrEmpty(strExcluSucu) && nI <= 9)
                    {
                        if (bconListaBlanca)
                        {
                            strDivision = strDivision + " AND CIERRES.ZONA <> " + FuncionesComunes.ExtractValor(ref strExcluSucu);
                        }
                        else
                        {
                            strDivision = strDivision + " AND CIERRES.ZONA <> " + FuncionesComunes.ExtractValor(ref strExcluSucu);
                        }

                        nI += 1;
                    }
                }

                // For debtor balances without NROCTACTE, DIA_MAR or POR_FEC, the date range can
                // move out of the procedure arguments into conditions on MOVCTA.VENCIM. The dates
                // are then cleared, so the procedure receives NULL for both.
                if (!bconListaBlanca && EsDeuda && !bDiaMar && !wPorFec)
                {
                    if (!string.IsNullOrEmpty(sFechaDeDesde) || !string.IsNullOrEmpty(sFechaDeHasta))
                    {
                        // The move happens when nSucursal is -3 or 0, or when it is positive and
                        // CIERRES holds ULTI_VTO_PROM equal to 0 for that number as CTACTE; -2
                        // never qualifies.
                        if (nSucursal == -3 || nSucursal == 0 || (nSucursal > 0 && Environment.GetNumber("SELECT ULTI_VTO_PROM FROM CIERRES WHERE CTACTE = " + nSucursal) == 0))
                        {
                            if (!string.IsNullOrEmpty(sFechaDeDesde))
                            {
                                strWhere = (string.IsNullOrEmpty(strWhere) ? "" : strWhere + " ") + FechaDeCorte("MOVCTA.VENCIM") + " >= " + sFechaDeDesde;
                            }
                            if (!string.IsNullOrEmpty(sFechaDeHasta))
                            {
                                strWhere = (string.IsNullOrEmpty(strWhere) ? "" : strWhere + " ") + FechaDeCorte("MOVCTA.VENCIM") + " <= " + sFechaDeHasta;
                            }
                            sFechaDeDesde = "";
                            sFechaDeHasta = "";
                        }
                    }
                }

                if (bconListaBlanca)
                {
                    // Summed listing: debits, credits and their difference for each account
                    // straight from MOVCTA, with strWhere1 inserted as a join before WHERE.
                    // DIA_MAR limits VTOREAL to the current date, written in invariant
                    // month/day/year form.
                    sql = "SELECT CUENTAS.NUMERO, CUENTAS.NCUENT, SUM(MOVCTA.DEBE) AS DEBE, SUM(MOVCTA.HABER) AS HABER, (SUM(MOVCTA.DEBE) - SUM(MOVCTA.HABER)) AS SALDO " +
                          "FROM MOVCTA INNER JOIN CUENTAS ON CUENTAS.NUMERO=MOVCTA.CTACTE" +
                          strWhere1 +
                          " WHERE (CUENTAS.NUMERO=MOVCTA.CTACTE)" +
                          (!string.IsNullOrEmpty(FuncionesComunes.Trim(ExcluSucu)) ? strDivision : "") +
                          (bDiaMar ? " AND MOVCTA.VTOREAL<='" + FuncionesComunes.Now().ToString("MM/dd/yyyy", System.Globalization.CultureInfo.InvariantCulture) + "'" : "") +
                          (!string.IsNullOrEmpty(strWhere) ? " " + strWhere : "") +
                          " " +
                          strWhereSum +
                          " GROUP BY CUENTAS.NUMERO, CUENTAS.NCUENT ORDER BY CUENTAS.NCUENT";
                }
                else if (EsDeuda)
                {
                    // Debtor listing from SALDOS_CTACTE. Arguments are positional: cost centre,
                    // nSoloDos (or NULL when both POR_FECHA and POR_ATEFIN are set), category,
                    // division, currency, DIA_MAR flag, from date, to date. DiasVence 1 picks
                    // ULTI_VTO_ORIG as VENC, ConMarca sets the constant MARCA column to 1, and
                    // zero balances are left out.
                    sql = "SELECT CUENTAS.NUMERO, CUENTAS.NCUENT, " + (DiasVence == 1 ? "SALDOS.ULTI_VTO_ORIG" : "SALDOS.ULTI_VTO_PROM") + " AS VENC, SALDOS.SALDO, " +
                          (ConMarca ? "1" : "0") + " AS MARCA FROM SALDOS_CTACTE(" +
                          nCenCos + "," +
                          (bPorFecha & bPorAteFin ? "NULL" : nSoloDos.ToString()) + "," +
                          nCategoria + "," +
                          nDivision + "," +
                          MonedaOpcional + "," +
                          (bDiaMar ? 1 : 0) + "," +
                          (!string.IsNullOrEmpty(sFechaDeDesde) ? sFechaDeDesde : "NULL") + "," +
                          (!string.IsNullOrEmpty(sFechaDeHasta) ? sFechaDeHasta : "NULL") +
                          ") SALDOS INNER JOIN CUENTAS ON CUENTAS.NUMERO=SALDOS.CTACTE WHERE (SALDOS.SALDO<>0)" +
                          (!string.IsNullOrEmpty(strWhere) ? " " + strWhere : "") +
                          (!string.IsNullOrEmpty(FuncionesComunes.Trim(ExcluSucu)) ? strDivision : "") +
                          strWhereSum +
                          " ORDER BY CUENTAS.NCUENT";
                }
                else
                {
                    // Creditor listing through SALDOS_CTACTE_ACREEDOR with the same positional
                    // arguments, but without the VENC and MARCA columns.
                    sql = "SELECT CUENTAS.NUMERO, CUENTAS.NCUENT, SALDOS.SALDO FROM SALDOS_CTACTE_ACREEDOR(" +
                          nCenCos + "," +
                          (bPorFecha & bPorAteFin ? "NULL" : nSoloDos.ToString()) + "," +
                          nCategoria + "," +
                          nDivision + "," +
                          MonedaOpcional + "," +
                          (bDiaMar ? 1 : 0) + "," +
                          (!string.IsNullOrEmpty(sFechaDeDesde) ? sFechaDeDesde : "NULL") + "," +
                          (!string.IsNullOrEmpty(sFechaDeHasta) ? sFechaDeHasta : "NULL") +
                          ") SALDOS INNER JOIN CUENTAS ON CUENTAS.NUMERO=SALDOS.CTACTE WHERE (SALDOS.SALDO<>0)" +
                          (!string.IsNullOrEmpty(strWhere) ? " " + strWhere : "") +
                          (!string.IsNullOrEmpty(FuncionesComunes.Trim(ExcluSucu)) ? strDivision : "") +
                          strWhereSum +
                          " ORDER BY CUENTAS.NCUENT";
                }

                // saldos desde el inicio del año anterior
                if (bAnioAnterior)
                {
                    // ANIO_ANTERIOR discards the SQL built above and calls SALDOS_ANIO_ANTERIOR
                    // with the first of January of the previous year, formatted with the current
                    // culture's short date pattern.
                    string sFechaAnio = "'" + new DateTime(FuncionesComunes.Now().Year - 1, 1, 1).ToShortDateString() + "'";
                    sql = "SELECT * FROM SALDOS_ANIO_ANTERIOR(" + sFechaAnio + ")";
                }

                return Environment.Query(sql);
            }
            catch (Exception)
            {
                // Any failure, including a filter value that cannot be converted, returns null.
                return null;
            }
        }

        /// <summary>
        /// Obtiene los movimientos de una cuenta corriente
        /// </summary>
        /// <param name="cp">Las condiciones a aplicar a la busqueda</param>
        /// <param name="CtaCte">Numero de la cuenta corriente</param>
        /// <param name="EsDeuda">Indica si es cliente</param>
        /// <param name="DiasVence">1 para usar el vencimiento original</param>
        /// <param name="InviertoSignoAcreedor">Invierte el signo de los movimientos de acreedores</param>
        public DataTable ConsultarMovCtas(Dictionary<string, object> cp, int CtaCte, bool EsDeuda = false, int DiasVence = 0, bool InviertoSignoAcreedor = false)
        {
            // Lists the movements of account CtaCte through MOVIMIENTOS_CTACTE, or
            // MOVIMIENTOS_PAGOS when POR_PAGO is set, and adds date and cost-centre conditions.
            // Creditor accounts with POR_FEC go through MovimientosPorFechaComprobante instead.
            try
            {
                string strSelect = "";
                string strWhere = "";
                DataTable tabla = null;

                int nCenCos = 0;
                int nDivision = 0;
                int nMoneda = 0;

                string wDesde = "";
                string wHasta = "";

                int nMonOri = 0;
                bool bForPag = false;
                int nwReales = 0;
                int nwPresup = 0;
                bool wPorFec = false;
                DateTime? dDesde = null;
                DateTime? dHasta = null;

                foreach (string A in cp.Keys)
                {
                    if ((A ?? "") == "POR_FEC")
                    {
                        wPorFec = FuncionesComunes.NNBoolean(cp[A]);
                    }
                    else if ((A ?? "") == "CENCOS")
                    {
                        nCenCos = FuncionesComunes.NNInt32(cp[A]);
                    }
                    else if ((A ?? "") == "DIVISION")
                    {
                        nDivision = FuncionesComunes.NNInt32(cp[A]);
                    }
                    else if ((A ?? "") == "MONEDA")
                    {
                        nMoneda = FuncionesComunes.NNInt32(cp[A]);
                    }
                    else if ((A ?? "") == "FECHA_DE_DESDE")
                    {
                        // The date part is kept twice: as a value for the in-memory filter in
                        // MovimientosPorFechaComprobante, and as quoted month/day/year text for
                        // SQL.
                        dDesde = FuncionesComunes.NNDateTime(cp[A]).Date;
                        wDesde = "'" + dDesde.Value.ToString("MM/dd/yyyy") + "'";
                    }
                    else if ((A ?? "") == "FECHA_DE_HASTA")
                    {
                        dHasta = FuncionesComunes.NNDateTime(cp[A]).Date;
                        wHasta = "'" + dHasta.Value.ToString("MM/dd/yyyy") + "'";
                    }
                    else if ((A ?? "") == "MONORI")
                    {
                        // MONORI, POR_FECHA and POR_ATEFIN become 0 or 1 so they can be passed as
                        // numbers and combined with a bitwise & below.
                        if (FuncionesComunes.NNBoolean(cp[A])) nMonOri = 1;
                    }
                    else if ((A ?? "") == "POR_PAGO")
                    {
                        bForPag = FuncionesComunes.NNBoolean(cp[A]);
                    }
                    else if ((A ?? "") == "POR_FECHA")
                    {
                        if (FuncionesComunes.NNBoolean(cp[A])) nwReales = 1;
                    }
                    else if ((A ?? "") == "POR_ATEFIN")
                    {
                        if (FuncionesComunes.NNBoolean(cp[A])) nwPresup = 1;
                    }
                }

                // The second procedure argument is NULL only when both POR_FECHA and POR_ATEFIN
                // are set (1 & 1 is 1); otherwise it is nwPresup, which is 0 or 1.
                if (EsDeuda)
                {
                    // For debtors, VENC comes from VENCIM when DiasVence is 1 and from VTOREAL
                    // otherwise, falling back to CUENTAS.DIASVTO when the chosen date is null.
                    strSelect = "SELECT MOVCTA.ID,MOVCTA.CTACTE,MOVCTA.DEBE,MOVCTA.DESCRI," +
                                (DiasVence == 1 ? "CASE WHEN (MOVCTA.VENCIM IS NULL) THEN CUENTAS.DIASVTO ELSE MOVCTA.VENCIM  END AS VENC" : "CASE WHEN (MOVCTA.VTOREAL IS NULL) THEN CUENTAS.DIASVTO ELSE MOVCTA.VTOREAL  END AS VENC") +
                                ",MOVCTA.SIGNOC,MOVCTA.COMPRO,MOVCTA.PUNTO,MOVCTA.NUMCOMP,MOVCTA.COMPROB,MOVCTA.LETRA,MOVCTA.FECHA,MOVCTA.HABER,MOVCTA.SALDO FROM MOVIMIENTOS_CTACTE(" +
                                CtaCte + "," + (((nwReales & nwPresup) != 0) ? "NULL" : nwPresup.ToString()) + "," + nMoneda + "," + nDivision + "," + nMonOri +
                                ") MOVCTA INNER JOIN CUENTAS ON CUENTAS.NUMERO=MOVCTA.CTACTE";
                    // Debtors are filtered on MOVCTA.FECHA and creditors on MOVCTA.FECHAD; the
                    // (1=1) prefix lets every optional condition start with AND.
                    strWhere = " WHERE (1=1)" +
                               (!string.IsNullOrEmpty(wDesde) ? " AND MOVCTA.FECHA>=" + wDesde : "") +
                               (!string.IsNullOrEmpty(wHasta) ? " AND MOVCTA.FECHA<=" + wHasta : "") +
                               (nCenCos != 0 ? " AND (MOVCTA.CENCOS=" + nCenCos + ")" : "");
                }
                else
                {
                    // InviertoSignoAcreedor adds HABER_INV, which is the credit column negated.
                    strSelect = "SELECT MOVCTA.*" + (InviertoSignoAcreedor ? ", (MOVCTA.HABER*-1) AS HABER_INV" : "") + " FROM MOVIMIENTOS_CTACTE(" +
                                CtaCte + "," + (((nwReales & nwPresup) != 0) ? "NULL" : nwPresup.ToString()) + "," + nMoneda + "," + nDivision + "," + nMonOri +
                                ") MOVCTA INNER JOIN CUENTAS ON CUENTAS.NUMERO=MOVCTA.CTACTE";
                    strWhere = " WHERE (1=1)" +
                               (!string.IsNullOrEmpty(wDesde) ? " AND MOVCTA.FECHAD>=" + wDesde : "") +
                               (!string.IsNullOrEmpty(wHasta) ? " AND MOVCTA.FECHAD<=" + wHasta : "") +
                               (nCenCos != 0 ? " AND (MOVCTA.CENCOS=" + nCenCos + ")" : "");
                }

                // los acreedores por fecha de comprobante se calculan aparte
                if (!EsDeuda && wPorFec)
                {
                    // This path returns before Environment.Query runs; the helper builds its own
                    // SQL and applies the dates in memory.
                    return MovimientosPorFechaComprobante(CtaCte, bForPag, nwReales, nwPresup, nMoneda, nDivision, nMonOri, nCenCos, dDesde, dHasta, InviertoSignoAcreedor);
                }

                // Without POR_PAGO the movement query runs as built; with it, the select and the
                // conditions are rebuilt around MOVIMIENTOS_PAGOS.
                if (!bForPag)
                {
                    tabla = Environment.Query(strSelect + strWhere);
                }
                else
                {
                    if (EsDeuda)
                    {
                        // MOVIMIENTOS_PAGOS takes only the account and the second argument, so the
                        // currency, division and original-currency values do not reach it.
                        strSelect = "SELECT MOVCTA.* FROM MOVIMIENTOS_PAGOS(" + CtaCte + "," + (((nwReales & nwPresup) != 0) ? "NULL" : nwPresup.ToString()) + ") MOVCTA";
                        strWhere = " WHERE (1=1)" +
                                   (!string.IsNullOrEmpty(wDesde) ? " AND MOVCTA.FECHA>=" + wDesde : "") +
                                   (!string.IsNullOrEmpty(wHasta) ? " AND MOVCTA.FECHA<=" + wHasta : "") +
                                   (nCenCos != 0 ? " AND (MOVCTA.CENCOS=" + nCenCos + ")" : "");
                    }
                    else
                    {
                        strSelect = "SELECT MOVCTA.*" + (InviertoSignoAcreedor ? ", (MOVCTA.HABER*-1) AS HABER_INV" : " ") + " FROM MOVIMIENTOS_PAGOS(" +
                                    CtaCte + "," + (((nwReales & nwPresup) != 0) ? "NULL" : nwPresup.ToString()) + ") MOVCTA";
                        // Creditor payment rows are additionally limited to an ID greater than 0.
                        strWhere = " WHERE (MOVCTA.ID > 0)" +
                                   (!string.IsNullOrEmpty(wDesde) ? " AND MOVCTA.FECHAD>=" + wDesde : "") +
                                   (!string.IsNullOrEmpty(wHasta) ? " AND MOVCTA.FECHAD<=" + wHasta : "") +
                                   (nCenCos != 0 ? " AND (MOVCTA.CENCOS=" + nCenCos + ")" : "");
                    }
                    tabla = Environment.Query(strSelect + strWhere);
                }
                return tabla;
            }

            catch (Exception a)
            {
                // Wraps any failure while keeping the inner exception.
                throw new Exception("Error en ConsultarMovCtas, ", a);
            }
        }



        /// <summary>
        /// Rebuilds a running balance ordered by FECHAD and then ID, and applies the date and
        /// cost-centre filters only afterwards. Rows that are filtered out still add to the balance
        /// shown on later rows.
        /// </summary>
        private DataTable MovimientosPorFechaComprobante(int CtaCte, bool forPag, int reales, int presup, int moneda, int sucurs,
            int monOri, int cenCos, DateTime? desde, DateTime? hasta, bool invierto)
        {
            // Here both flags set pass 1 rather than NULL; otherwise the value of presup is
            // passed.
            string sPres = ((reales & presup) != 0 ? "1" : presup.ToString());
            // The cost centre is not filtered in SQL: CENCOS_FILTRO marks matching rows with 1, so
            // every row feeds the balance but only marked rows are returned.
            string sCenCos = cenCos != 0 ? ", IIF(MOVCTA.CENCOS=" + cenCos + ",1,0) AS CENCOS_FILTRO" : " ";
            string oSql = forPag
                ? "SELECT MOVCTA.*" + sCenCos + " FROM MOVIMIENTOS_PAGOS(" + CtaCte + "," + sPres + ") MOVCTA"
                : "SELECT MOVCTA.*" + sCenCos + " FROM MOVIMIENTOS_CTACTE(" + CtaCte + "," + sPres + "," + moneda + "," + sucurs + "," + monOri + ") MOVCTA INNER JOIN CUENTAS ON CUENTAS.NUMERO=MOVCTA.CTACTE";

            DataTable obData = Environment.Query(oSql);
            // A null result from Query is passed back as null to ConsultarMovCtas.
            if (obData == null) return null;
            List<(DataRow Fila, decimal Saldo)> itemsOrdenados = new();
            decimal lastSaldo = 0;
            foreach (DataRow prm in obData.Rows)
            {
                decimal Saldo;
                // In the payment view each row's own amount comes from consecutive SALDO values,
                // in the order the procedure returns them: saldos 100, 150 and 120 give 100, 50
                // and -30.
                if (forPag)
                {
                    Saldo = prm["SALDO"].NNDecimal() - lastSaldo;
                    lastSaldo = prm["SALDO"].NNDecimal();
                }
                else
                {
                    // Otherwise the amount is credit minus debit, e.g. HABER 80 and DEBE 30 give
                    // 50.
                    Saldo = prm["HABER"].NNDecimal() - prm["DEBE"].NNDecimal();
                }
                itemsOrdenados.Add((prm, Saldo));
            }
            // Clone copies the columns without any rows, so ItemArray values line up with the same
            // ordinals when rows are added.
            DataTable tablaOrdenada = obData.Clone();
            int colSaldo = obData.Columns["SALDO"].Ordinal;
            decimal saldoAcum = 0;
            // Rows are sorted by the date part of FECHAD with ties broken by ID, and the sum moves
            // forward before the filters, so a row dated before desde still shifts the later
            // balances.
            foreach (var (fila, saldo) in itemsOrdenados.OrderBy(x => x.Fila["FECHAD"].NNDateTime().Date).ThenBy(x => x.Fila["ID"].NNInt32()))
            {
                saldoAcum += saldo;
                var cur = fila["FECHAD"].NNDateTime().Date;
                if (desde != null && cur < desde.Value) continue;
                if (hasta != null && cur > hasta.Value) continue;
                if (cenCos != 0 && fila["CENCOS_FILTRO"].NNInt32() == 0) continue;
                object[] row = fila.ItemArray;
                // The accumulated balance replaces SALDO and is negated when invierto is set:
                // amounts 50 then -20 give 50 and 30, or -50 and -30 inverted.
                row[colSaldo] = invierto ? -saldoAcum : saldoAcum;
                tablaOrdenada.Rows.Add(row);
            }
            if (cenCos != 0)
            {
                // The marker column is dropped after the rows are copied, so the result keeps only
                // the procedure's own columns.
                tablaOrdenada.Columns.Remove("CENCOS_FILTRO");
            }
            return tablaOrdenada;
        }

        public int ObtenerCuit(string Cuit, int tipoCta, int id = 0)
        {
            try
            {
                // Counts accounts of type tipoCta that already use Cuit; a non-zero id excludes
                // that account, so an account being edited does not match itself. A failure
                // returns 0, the same as no duplicate.
                string mySqlObtenerCuit = "SELECT COUNT (*) FROM CUENTAS WHERE (CUENTAS.CUIT = @CUIT) AND (CUENTAS.TIPO=@TIPO)";
                if (id != 0)
                {
                    mySqlObtenerCuit += " AND NUMERO<>@ID";
                }
                Environment.DB.AddParameter("CUIT", Cuit);
                Environment.DB.AddParameter("TIPO", tipoCta);
                Environment.DB.AddParameter("ID", id);
                return Environment.GetNumber(mySqlObtenerCuit);
            }
            catch (Exception)
            {
                return 0;
            }
        }

        /// <summary>
        /// The next number is MAX(NROCUENTA) plus 1 for the current Tipo, e.g. 41 when the highest
        /// is 40.
        /// </summary>
        public int ObtenerProximoNroXTipo()
        {
            string mySql = "SELECT MAX(NROCUENTA) FROM CUENTAS WHERE TIPO=" + Tipo;
            return Environment.GetNumber(mySql) + 1;
        }
        /// <summary>
        /// True when another account of the current Tipo already uses NROCUENTA nro; a non-zero id
        /// excludes that account, and only a found NUMERO above 0 counts.
        /// </summary>
        public bool ExisteNroXTipo(int nro, int id = 0)
        {
            string mySql = "SELECT NUMERO FROM CUENTAS WHERE NROCUENTA=" + nro + " AND TIPO=" + Tipo;
            if (id != 0)
                mySql += " AND NUMERO<>" + id;
            return Environment.GetNumber(mySql) > 0;
        }
        /// <summary>
        /// Looks up the account's images through Sistema.ConsultarImagenes and loads only the first
        /// row; no row or any failure returns null.
        /// </summary>
        public byte[] ObtenerImagenCuenta(int numCta)
        {
            BESis.Sistema ECuentas = new BESis.Sistema(Environment);
            try
            {
                DataTable dt = ECuentas.ConsultarImagenes("", numCta, 0, 0);
                if (dt.Rows.Count > 0)
                {
                    IMAGENES eimg = new IMAGENES(Environment) { NUMERO_ = FuncionesComunes.NNInt32(dt.Rows[0]["NUMERO"]) };
                    // Validar runs after NUMERO_ is set, so it works on that image number before
                    // IMAGEN_ is read.
                    eimg.Validar();
                    return eimg.IMAGEN_;
                }
            }
            catch (Exception)
            {
            }
            return null;
        }


        /// <summary>
        /// The Tipo and TipoCuenta parameters hide the properties of the same names, so this method
        /// uses only its arguments.
        /// </summary>
        public string ObtenerStringComprobante(int Tipo, TIPOCUENTA TipoCuenta, bool Presup = false)
        {
            try
            {
                // Counts COMPROBAN rows with the given type and presupuesto flag that belong
                // either to the account type's number or to its debtor side (1) or creditor side
                // (0); the count comes back as text.
                string oSQL = "SELECT COUNT (*) FROM COMPROBAN WHERE TIPO=" + Tipo + " AND PRESUP=" + (Presup == true ? 1 : 0) + " AND (CICUENTA=" + TipoCuenta.NUMERO_ + " OR TIPOCTA=" + (TipoCuenta.ESDEUD_ == true ? 1 : 0) + ")";
                return Environment.DB.GetString(oSQL);
            }
            catch (Exception ex)
            {
                throw ex;
            }
        }
        public decimal ObtenerMontoChequesPendientes(int CtaCte, int nDias = 2, int nEstado = 0, int nPre = -2, int nTer = -2)
        {
            try
            {
                // Sums TOTALPESOS for account CtaCte in state nEstado where
                // DATEDIFF(fechad,VCHEQ)+1 is at most nDias, e.g. a difference of 1 gives 2, which
                // passes with the default. An nPre of -2 requires PRESEN_E to be null, and an nTer
                // of -2 leaves BCOTER unfiltered. Failures return 0.
                return (decimal)Environment.DB.GetNumber("SELECT SUM(TOTALPESOS) FROM VCHEQUES WHERE ESTADO=" + nEstado + (nPre == -2 ? " AND (PRESEN_E IS NULL)" : " AND (PRESEN_E=" + nPre + ")") + " AND ((DATEDIFF(fechad,VCHEQ)+1)<=" + nDias + ") AND CUENTA=" + CtaCte + (nTer == -2 ? "" : " AND BCOTER=" + nTer));
            }
            catch (Exception)
            {
                return 0;
            }
        }

        public bool DiscriminaIVA(short RegIva)
        {
            bool retValue = false;
            try
            {
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter("RegIva", RegIva);
                string mySql = "SELECT DISCRI_1 FROM REGIMEN_IVA WHERE ID=@RegIva";
                // Regime 1 counts as discriminating without a query because || stops early; any
                // other regime needs DISCRI_1 equal to 1. Parameters are cleared first so values
                // left from earlier calls are not sent.
                retValue = RegIva == 1 || Environment.GetNumber(mySql) == 1;
            }
            catch (Exception exc)
            {
                throw new Exception("Problemas al validar si regimen de iva discrimina IVA (tabla REGIMEN_IVA). ", exc);
            }
            return retValue;
        }

        /// <summary>
        /// Overload for callers that do not need the error text.
        /// </summary>
        public bool ValidarCuentaAFIP(ref BE_Comprobantes.ICAE CAE, CUENTAS Cuenta)
        {
            string strErr = "";
            return ValidarCuentaAFIP(ref CAE, Cuenta, ref strErr);
        }
        public bool ValidarCuentaAFIP(ref BE_Comprobantes.ICAE CAE, CUENTAS Cuenta, ref string strErr)
        {
            string Err = "";
            try
            {
                // Dashes are removed before the CUIT is converted to a number, e.g.
                // "20-12345678-9" becomes 20123456789.
                long vCUIT = Cuenta.CUIT_.Replace("-", "").NNInt64();
                // A null result means the lookup failed, and Err then carries the reason back
                // through strErr.
                CUENTAS auxCuenta = CAE.ValidarInscripcionPersona(vCUIT, ref Err);
                if (auxCuenta == null)
                {
                    strErr = Err;
                    return false;
                }

                // A successful lookup with a different REGIVA_ returns false without setting
                // strErr, so a mismatch comes back with an empty message.
                if (!Cuenta.REGIVA_.Equals(auxCuenta.REGIVA_))
                {
                    return false;
                }
                else
                {
                    return true;
                }
            }
            catch (Exception exc)
            {
                throw new Exception("Error en ValidarCuentaAFIP. ", exc);
            }
        }

        /// <summary>
        /// An nroCuenta of 0 falls back to the environment's B2B account number. Only the first
        /// matching row is used, and errors are logged and answered with an empty model.
        /// </summary>
        public async Task<Comunes.Models.Cuentas.UsuarioInfoModel> GetUserInfoAsync(int nroCuenta = 0)
        {
            try
            {
                var ventasHelper = new BEVenta.BEVentas(Environment);

                // si no se pasó nroCuenta, usamos la cuenta B2B del entorno
                int cuentaParaConsulta = nroCuenta != 0 ? nroCuenta : Environment.CuentaB2B.NUMINT_;

                // The SQL and its parameters come prebuilt from Environment.Queries.Cuentas and
                // are run with Dapper on the environment's connection.
                var resultado = Environment.Queries.Cuentas.ConsultarInfoUsuario(cuentaParaConsulta);
                var usuarioInfo = (await Environment.DB.connection.QueryAsync<Comunes.Models.Cuentas.UsuarioInfoModel>(
                    resultado.Query, resultado.Parametros)).FirstOrDefault();

                // A missing row is replaced by an empty model, so DTOGENERAL can always be set on
                // it.
                usuarioInfo ??= new Comunes.Models.Cuentas.UsuarioInfoModel();

                // DTOGENERAL is filled from BEVentas.GetDto_x_Cliente for the same account used in
                // the query.
                usuarioInfo.DTOGENERAL = ventasHelper.GetDto_x_Cliente(cuentaParaConsulta);

                return usuarioInfo;
            }
            catch (Exception ex)
            {
                Comunes.MyLogger.logger.Error(ex, "BeCuentas > GetUserInfoAsync:");
                return new();
            }


        }
        /// <summary>
        /// Obtiene los datos de las cuentas coincidentes den la busqueda de cuenta corrientes
        /// </summary>
        /// <param name="filtros">Las condiciones a aplicar a la busqueda</param>
        public async Task<IEnumerable<Comunes.Models.Cuentas.CuentaCorriente>> ConsultarCuentasCorrientesWeb(Dictionary<string, object> filtros, int nroPagina = 0, int nRegistros = 100)
        {
            try
            {
                // The filters go to the prebuilt query with fixed arguments: debtor, no PorAte,
                // currency 0, no excluded branches, DiasVence 0 and no mark column. The result is
                // then run with no parameter object.
                var consulta = Environment.Queries.Cuentas.ConsultarCuentasCorrientes(filtros, true, false, 0, "", 0, false);
                var lstCb = await Environment.DB.connection.QueryAsync<Comunes.Models.Cuentas.CuentaCorriente>(consulta.Query, null);

                return lstCb;
            }
            catch (Exception exc)
            {
                throw new Exception("Error en ConsultarCuentasCorrientesWeb, ", exc);
            }
            
        }


        
        public async Task<IEnumerable<Comunes.Models.Cuentas.Cuenta>> ConsultarCuentasWeb(int nroCuenta = -1, int tipo = 1, int vendedor = 0)
        {
            try
            {
                // The query comes prebuilt for the given account, type and seller, and Dapper maps
                // each returned row to a Cuenta.
                var sqlResult = Environment.Queries.Cuentas.ConsultarCuentas(nroCuenta, tipo, vendedor);
                return await Environment.DB.connection.QueryAsync<Comunes.Models.Cuentas.Cuenta>(sqlResult.Query);
              
            }
            catch (Exception exc)
            {
                throw new Exception("Error en ConsultarCuentasWeb, ", exc);
            }
           
        }
    }
}
