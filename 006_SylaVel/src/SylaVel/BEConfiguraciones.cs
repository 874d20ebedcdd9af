/*
 * Moves configuration tables between the local system and a remote configuration HTTP API whose
 * base address the constructor picks. Reading starts in ConsultarConfigSistema, which fills one
 * DataTable per configuration type from entity classes and groups those tables using the type list
 * cached in DtTiposConfig. Those tables feed the bulk Publicar loop and ObtenerJsonGrupoConfig,
 * whose JSON envelope is what the group Publicar sends and GenerarMD5 hashes. Writing runs the
 * other way: ImportarConfigPortal downloads a group as a JSON array and passes each element's Data
 * to Importar, which inserts or updates rows with audit log entries between EN.DB transaction
 * calls.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Comunes;

namespace SylaVel
{
    /// <summary>
    /// State is the API base address, EN, the cached type table and xmlPath. The cache lives as
    /// long as the instance, so a new instance fetches the type list again on its first group
    /// query, and an old instance never sees later changes to that list.
    /// </summary>
    public class BEConfiguraciones
    {
        /// <summary>
        /// Base address that ends in a slash. Methods append relative segments such as
        /// "verificar/", "gruposconfig" or the CUIT_ value straight after it, so any value assigned
        /// from outside must keep that trailing slash or every built path runs two segments
        /// together.
        /// </summary>
        public string UrlAPI { get; set; }
        /// <summary>
        /// Set once by the constructor and passed to each entity object this class creates. Its
        /// Empresa.CUIT_ and UH.GetNumSucursal values form most request paths, and its DB member
        /// receives the transaction calls in ImportarConfigPortal.
        /// </summary>
        public Entorno EN;

        /// <summary>
        /// Backing field for DtTiposConfig. Because it is public, assigning null makes the next
        /// DtTiposConfig read fetch the list from the API again instead of reusing the cached
        /// table.
        /// </summary>
        public DataTable dtTiposConfig_;
        /// <summary>
        /// Lazy accessor. The first read calls ConsultarTiposConfigPortal and keeps the result. A
        /// failed fetch throws before the assignment and leaves the field null, so the next read
        /// retries. The group overload of ConsultarConfigSistema filters this table on CodigoGrupo
        /// and reads its Grupo and TipoConfig columns, so the API response must carry all three.
        /// </summary>
        public DataTable DtTiposConfig
        {
            get
            {
                if (dtTiposConfig_ == null)
                {
                    dtTiposConfig_ = ConsultarTiposConfigPortal();
                }
                return dtTiposConfig_;
            }
        }

        /// <summary>
        /// File path that Importar reads for the ContadorPortal type. While it is unset,
        /// File.Exists returns false for the null path and the value read is an empty string, so no
        /// exception is raised.
        /// </summary>
        public string xmlPath;

        /// <summary>
        /// Stores EN, then picks the API base address by whether a debugger is attached: a run
        /// under a debugger talks to the local endpoint and any other run to the remote one. The
        /// try only rethrows, so construction behaves as if it had no handler.
        /// </summary>
        public BEConfiguraciones(Entorno valEN)
        {
            EN = valEN;
            try
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    UrlAPI = "https://localhost.example/api/config/";
                }
                else
                {
                    UrlAPI = "https://config.example/api/config/";
                }
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Asks the API's verificar/{CUIT_}/{branch} route and returns the negation of the answer.
        /// For example, a body that NNBoolean reads as true gives false. Any exception, including
        /// an unreachable server or a bad response, also gives false, so on failure callers are
        /// told that nothing needs publishing.
        /// </summary>
        public bool EsNecesarioPublicar()
        {
            try
            {
                // The branch number from GetNumSucursal goes through NNInt32 before ToString, so
                // the path segment is always an integer's text whatever type GetNumSucursal
                // returns.
                return !FuncionesComunes.NNBoolean(FuncionesHTTP.HttpGet(UrlAPI + "verificar/" + EN.Empresa.CUIT_ + "/" + FuncionesComunes.NNInt32(EN.UH.GetNumSucursal()).ToString()));
            }
            catch (Exception)
            {
                return false;
            }
        }

        /// <summary>
        /// Reads the same gruposconfig list that backs DtTiposConfig, but skips the cache and
        /// copies only four columns into a fresh five-column table. Observ is declared but never
        /// assigned, so it stays DBNull in each row. The API table must contain Numero, Tipo,
        /// Nombre and Descri, because the DataRow indexer throws ArgumentException for a missing
        /// column and the catch rethrows it.
        /// </summary>
        public DataTable ConsultarConfigSistema()
        {
            DataTable dt = new DataTable();
            // Columns are added without a type, so each is a string column and the values copied
            // from the API table are stored in their string form.
            dt.Columns.Add("Numero");
            dt.Columns.Add("Tipo");
            dt.Columns.Add("Nombre");
            dt.Columns.Add("Descri");
            dt.Columns.Add("Observ");
            try
            {
                DataRow row;
                // JsonToDataTable is applied to the raw GET response. Its failures, like those of
                // the HTTP call, fall through to the catch, which passes them on to the caller
                // unchanged.
                DataTable dtAPI = FuncionesHTTP.JsonToDataTable(FuncionesHTTP.HttpGet(UrlAPI + "gruposconfig"));
                foreach (DataRow dr in dtAPI.Rows)
                {
                    row = dt.NewRow();
                    row["Numero"] = dr["Numero"];
                    row["Tipo"] = dr["Tipo"];
                    row["Nombre"] = dr["Nombre"];
                    row["Descri"] = dr["Descri"];
                    dt.Rows.Add(row);
                }
            }
            catch (Exception exc)
            {
                throw exc;
            }
            return dt;
        }

        /// <summary>
        /// Builds one DataSet per configuration group. It looks up the group's rows in the cached
        /// type table, loads each listed type through the type overload, and renames each table so
        /// ObtenerJsonGrupoConfig can split the name back into its parts. Any failure, whether a
        /// missing group, an unknown type text or a duplicate table name, aborts the whole group
        /// and is wrapped in one exception that carries the group number.
        /// </summary>
        public DataSet ConsultarConfigSistema(FuncionesComunes.EGruposConfigERP grupo)
        {
            DataSet ds = new DataSet();
            DataRow[] drs;
            try
            {
                // Builds a DataTable.Select filter from the enum's integer value, for example
                // "CodigoGrupo=3" for a group whose value is 3. If no row matches, drs is empty
                // and drs[0] throws IndexOutOfRangeException, which the catch turns into "Error al
                // cargar grupo 3".
                drs = DtTiposConfig.Select("CodigoGrupo=" + (FuncionesComunes.NNInt32(grupo)).ToString());
                // The DataSet takes its name from the first matching row's Grupo only; later rows
                // are not checked against it. ObtenerJsonGrupoConfig then replaces this name with
                // the enum member's name.
                ds.DataSetName = FuncionesComunes.NNString(drs[0]["Grupo"]);
                foreach (DataRow dr in drs)
                {
                    // Enum.Parse accepts either a member name or its numeric text in TipoConfig.
                    // Text that matches neither raises ArgumentException, which the catch wraps,
                    // so one bad row stops the entire group from loading.
                    FuncionesComunes.ETiposConfigERP tipo = (FuncionesComunes.ETiposConfigERP)Enum.Parse(typeof(FuncionesComunes.ETiposConfigERP), FuncionesComunes.NNString(dr["TipoConfig"]));
                    DataTable dt = ConsultarConfigSistema(tipo);
                    // Replaces the "{number}-{name}" name set by the type overload with the row's
                    // TipoConfig and Grupo text, for example "4-GrupoA". Two rows with the same
                    // TipoConfig would produce the same name, and DataSet.Tables.Add rejects a
                    // duplicate table name with DuplicateNameException, which the catch also
                    // wraps.
                    dt.TableName = FuncionesComunes.NNString(dr["TipoConfig"]) + "-" + FuncionesComunes.NNString(dr["Grupo"]);
                    ds.Tables.Add(dt);
                }
            }
            catch (Exception exc)
            {
                throw new Exception("Error al cargar grupo " + (FuncionesComunes.NNInt32(grupo)).ToString(), exc);
            }

            return ds;
        }

        /// <summary>
        /// Loads one configuration type into a DataTable named "{number}-{member name}". For
        /// example, a member Impuestos whose value is 5 gives "5-Impuestos"; Publicar reads the
        /// number back as the text before the last dash. Entity types are filled through their own
        /// Consultar method. ContadorPortal comes from a file instead. Any other value returns an
        /// empty, unnamed table. Exceptions from any branch are wrapped with the type's name.
        /// </summary>
        public DataTable ConsultarConfigSistema(FuncionesComunes.ETiposConfigERP tipo)
        {
            // Starts as an empty table rather than null, so an enum value the switch does not
            // handle still gives callers a table they can add or serialize without a null check.
            DataTable dt = new DataTable();
            try
            {
                switch (tipo)
                {
                    case FuncionesComunes.ETiposConfigERP.Comprobantes:
                        // Each entity branch follows the same three steps: create an entity bound
                        // to EN, call Consultar with the entity's own dt as the target, then name
                        // that table. What is returned is the entity's dt reference itself, so the
                        // caller and the discarded entity share the same DataTable object.
                        COMPROBANTES compro = new COMPROBANTES(EN);
                        compro.Consultar(compro.dt);
                        compro.dt.TableName = ((int)FuncionesComunes.ETiposConfigERP.Comprobantes).ToString() + "-" + FuncionesComunes.ETiposConfigERP.Comprobantes.ToString();
                        dt = compro.dt;
                        break;
                    case FuncionesComunes.ETiposConfigERP.AutoAsiento:
                        AUTOASIENTO autoa = new AUTOASIENTO(EN);
                        autoa.Consultar(autoa.dt);
                        autoa.dt.TableName = ((int)FuncionesComunes.ETiposConfigERP.AutoAsiento).ToString() + "-" + FuncionesComunes.ETiposConfigERP.AutoAsiento.ToString();
                        dt = autoa.dt;
                        break;
                    case FuncionesComunes.ETiposConfigERP.Talonarios:
                        TALONARIOS talon = new TALONARIOS(EN);
                        talon.Consultar(talon.dt);
                        talon.dt.TableName = ((int)FuncionesComunes.ETiposConfigERP.Talonarios).ToString() + "-" + FuncionesComunes.ETiposConfigERP.Talonarios.ToString();
                        dt = talon.dt;
                        break;
                    case FuncionesComunes.ETiposConfigERP.ComproXTal:
                        COMPROXTAL compotal = new COMPROXTAL(EN);
                        compotal.Consultar(compotal.dt);
                        compotal.dt.TableName = ((int)FuncionesComunes.ETiposConfigERP.ComproXTal).ToString() + "-" + FuncionesComunes.ETiposConfigERP.ComproXTal.ToString();
                        dt = compotal.dt;
                        break;
                    case FuncionesComunes.ETiposConfigERP.Impuestos:
                        IMPUESTOS impu = new IMPUESTOS(EN);
                        impu.Consultar(impu.dt);
                        impu.dt.TableName = ((int)FuncionesComunes.ETiposConfigERP.Impuestos).ToString() + "-" + FuncionesComunes.ETiposConfigERP.Impuestos.ToString();
                        dt = impu.dt;
                        break;
                    case FuncionesComunes.ETiposConfigERP.TBL_COMPRO_IVA:
                        TBL_COMPRO_IVA compiva = new TBL_COMPRO_IVA(EN);
                        compiva.Consultar(compiva.dt);
                        compiva.dt.TableName = ((int)FuncionesComunes.ETiposConfigERP.TBL_COMPRO_IVA).ToString() + "-" + FuncionesComunes.ETiposConfigERP.TBL_COMPRO_IVA.ToString();
                        dt = compiva.dt;
                        break;
                    case FuncionesComunes.ETiposConfigERP.Arbol:
                        ARBOL arb = new ARBOL(EN);
                        arb.Consultar(arb.dt);
                        arb.dt.TableName = ((int)FuncionesComunes.ETiposConfigERP.Arbol).ToString() + "-" + FuncionesComunes.ETiposConfigERP.Arbol.ToString();
                        dt = arb.dt;
                        break;
                    case FuncionesComunes.ETiposConfigERP.UsosDefinidos:
                        USECASE usos = new USECASE(EN);
                        // USECASE.Consultar takes a second string argument, unlike the other
                        // entities, and an empty string is passed for it here.
                        usos.Consultar(usos.dt, "");
                        usos.dt.TableName = ((int)FuncionesComunes.ETiposConfigERP.UsosDefinidos).ToString() + "-" + FuncionesComunes.ETiposConfigERP.UsosDefinidos.ToString();
                        dt = usos.dt;
                        break;
                    case FuncionesComunes.ETiposConfigERP.Parametros:
                        PARAMETROS para = new PARAMETROS(EN);
                        para.Consultar(para.dt);
                        para.dt.TableName = ((int)FuncionesComunes.ETiposConfigERP.Parametros).ToString() + "-" + FuncionesComunes.ETiposConfigERP.Parametros.ToString();
                        dt = para.dt;
                        break;
                    case FuncionesComunes.ETiposConfigERP.Exportaciones:
                        EXPORTACIONES exp = new EXPORTACIONES(EN);
                        exp.Consultar(exp.dt);
                        exp.dt.TableName = ((int)FuncionesComunes.ETiposConfigERP.Exportaciones).ToString() + "-" + FuncionesComunes.ETiposConfigERP.Exportaciones.ToString();
                        dt = exp.dt;
                        break;
                    case FuncionesComunes.ETiposConfigERP.DExportaciones:
                        DETEXPORTACIONES detexp = new DETEXPORTACIONES(EN);
                        detexp.Consultar(detexp.dt);
                        detexp.dt.TableName = ((int)FuncionesComunes.ETiposConfigERP.DExportaciones).ToString() + "-" + FuncionesComunes.ETiposConfigERP.DExportaciones.ToString();
                        dt = detexp.dt;
                        break;
                    case FuncionesComunes.ETiposConfigERP.EntradaExportaciones:
                        ENTRADAEXPORTACIONES ent = new ENTRADAEXPORTACIONES(EN);
                        ent.Consultar(ent.dt);
                        ent.dt.TableName = ((int)FuncionesComunes.ETiposConfigERP.EntradaExportaciones).ToString() + "-" + FuncionesComunes.ETiposConfigERP.EntradaExportaciones.ToString();
                        dt = ent.dt;
                        break;
                    case FuncionesComunes.ETiposConfigERP.EstiloImpresion:
                        ESTILOIMPRESION esti = new ESTILOIMPRESION(EN);
                        esti.Consultar(esti.dt);
                        esti.dt.TableName = ((int)FuncionesComunes.ETiposConfigERP.EstiloImpresion).ToString() + "-" + FuncionesComunes.ETiposConfigERP.EstiloImpresion.ToString();
                        dt = esti.dt;
                        break;
                    case FuncionesComunes.ETiposConfigERP.DetCubo:
                        DETCUBOS det = new DETCUBOS(EN);
                        det.Consultar(det.dt);
                        det.dt.TableName = ((int)FuncionesComunes.ETiposConfigERP.DetCubo).ToString() + "-" + FuncionesComunes.ETiposConfigERP.DetCubo.ToString();
                        dt = det.dt;
                        break;
                    case FuncionesComunes.ETiposConfigERP.DestinosTran:
                        // Same pattern as the other entity branches. The local is named dt18 but
                        // is a DESTINOS_TRAN entity, and its own dt field holds the table that is
                        // returned.
                        DESTINOS_TRAN dt18 = new DESTINOS_TRAN(EN);
                        dt18.Consultar(dt18.dt);                        
                        dt18.dt.TableName = ((int)FuncionesComunes.ETiposConfigERP.DestinosTran).ToString() + "-" + FuncionesComunes.ETiposConfigERP.DestinosTran.ToString();
                        dt = dt18.dt;
                        break;
                    case FuncionesComunes.ETiposConfigERP.PlanTran:
                        PLANTRAN dt19 = new PLANTRAN(EN);
                        dt19.Consultar(dt19.dt);
                        dt19.dt.TableName = ((int)FuncionesComunes.ETiposConfigERP.PlanTran).ToString() + "-" + FuncionesComunes.ETiposConfigERP.PlanTran.ToString();
                        dt = dt19.dt;
                        break;
                    case FuncionesComunes.ETiposConfigERP.ContadorPortal:
                        // ContadorPortal involves no entity or database query. Its single value
                        // comes from a file under FuncionesComunes.PUBLIC_PATH with a fixed file
                        // name.
                        var path = FuncionesComunes.PUBLIC_PATH + "xmlUltimaVersionParaConta.xml";
                        // The collection initializer calls Columns.Add("Valor"), giving one string
                        // column. The table name uses the same "{number}-{name}" form as the
                        // entity branches so that Publicar can extract the number from it.
                        var dt21 = new DataTable(((int)FuncionesComunes.ETiposConfigERP.ContadorPortal).ToString() + "-" + FuncionesComunes.ETiposConfigERP.ContadorPortal.ToString())
                        {
                            Columns = { "Valor" }
                        };
                        var dr = dt21.NewRow();
                        // Stores the whole text of the file in one cell. If the file does not
                        // exist, the cell holds an empty string, so the table still has exactly
                        // one row. A read error on an existing file reaches the catch below.
                        dr[0] = File.Exists(path) ? File.ReadAllText(path) : "";
                        dt21.Rows.Add(dr);
                        dt = dt21;
                        break;
                    // Enum members without a case leave dt as the empty unnamed table created at
                    // the start, and no exception is raised.
                    default:
                        break;
                }
            }
            catch (Exception ex)
            {
                // Wraps the cause with the type's member name, for example "Error al obtener
                // config Arbol.", and keeps the original exception as InnerException.
                throw new Exception("Error al obtener config " + tipo.ToString() + ".", ex);
            }
            return dt;

        }

        /// <summary>
        /// Builds one table for each member returned by Enum.GetValues, in the order of the
        /// members' underlying values, by calling the type overload. There is no catch, so the
        /// first failing type stops the loop and its wrapped exception reaches the caller; Publicar
        /// catches it in its outer handler.
        /// </summary>
        public DataSet ObtenerDetConfigSistema()
        {
            DataSet ds = new DataSet();
            foreach (FuncionesComunes.ETiposConfigERP config in Enum.GetValues(typeof(FuncionesComunes.ETiposConfigERP)))
            {
                ds.Tables.Add(ConsultarConfigSistema(config));
            }
            return ds;
        }

        /// <summary>
        /// Downloads the portal's configuration list for the company and the current branch. It
        /// returns a table whose FECACT and FECDES columns are DateTime and whose HORACT and HORDES
        /// columns are TimeSpan, instead of the types JsonToDataTable inferred.
        /// </summary>
        public DataTable ObtenerConfigPortal()
        {
            DataTable dt;
            try
            {
                DataTable dtAPI = FuncionesHTTP.JsonToDataTable(FuncionesHTTP.HttpGet(UrlAPI + EN.Empresa.CUIT_ + "/" + EN.UH.GetNumSucursal().ToString()));
                // Clone copies the schema but no rows. That is what allows the DataType changes
                // below, because a DataColumn's type cannot be changed once its table holds data.
                dt = dtAPI.Clone();
                // All four columns must exist in the API table. A missing column makes the Columns
                // indexer return null, and the assignment then throws NullReferenceException,
                // which the catch passes on.
                dt.Columns["FECACT"].DataType = typeof(DateTime);
                dt.Columns["HORACT"].DataType = typeof(TimeSpan);
                dt.Columns["FECDES"].DataType = typeof(DateTime);
                dt.Columns["HORDES"].DataType = typeof(TimeSpan);
                // ImportRow copies each API row into the retyped table, converting its values to
                // the new column types as it goes, so callers get typed dates and times.
                foreach (DataRow dr in dtAPI.Rows)
                {
                    dt.ImportRow(dr);
                }
            }
            catch (Exception exc)
            {
                throw exc;
            }
            return dt;
        }

        /// <summary>
        /// Fetches a group's published configuration for an explicit branch number, which may
        /// differ from EN's own branch, and parses it as a JSON array. A null or empty response
        /// gives null, which ImportarConfigPortal treats like an empty array. A response that is a
        /// JSON object rather than an array makes the JArray cast throw InvalidCastException.
        /// </summary>
        public JArray ConsultarConfigPortal(FuncionesComunes.EGruposConfigERP grupo, int sucurs)
        {
            JArray ja = null;
            try
            {
                Object result = FuncionesHTTP.HttpGet(UrlAPI + EN.Empresa.CUIT_ + "/" + sucurs.ToString() + "/" + FuncionesComunes.NNInt32(grupo).ToString());
                // Checks both null and an empty ToString result, because HttpGet returns object
                // and either form means nothing was published for this group.
                if (result != null && !string.IsNullOrEmpty(result.ToString()))
                {
                    ja = (JArray)JsonConvert.DeserializeObject(result.ToString());
                }
            }
            catch (Exception exc)
            {
                throw exc;
            }
            return ja;
        }

        /// <summary>
        /// Fetches one configuration type from the portal for EN's company and current branch. The
        /// type's integer value is the last path segment, and the JSON is turned into a DataTable
        /// with no further typing.
        /// </summary>
        public DataTable ObtenerDetConfigPortal(FuncionesComunes.ETiposConfigERP tipo)
        {
            DataTable dt;
            try
            {
                dt = FuncionesHTTP.JsonToDataTable(FuncionesHTTP.HttpGet(UrlAPI + EN.Empresa.CUIT_ + "/" + EN.UH.GetNumSucursal().ToString() + "/" + ((int)tipo).ToString()));
            }
            catch (Exception exc)
            {
                throw exc;
            }
            return dt;
        }

        #region " P U B L I C A R "

        /// <summary>
        /// Publishes every configuration type, one POST per table, and keeps going after individual
        /// failures. Each failed table's name is collected in errores. The method returns true only
        /// when no table failed; otherwise it writes the failures to the log and returns false.
        /// Errors outside the per-table try, such as a failure while building the tables, are
        /// logged and also give false rather than an exception.
        /// </summary>
        public bool Publicar()
        {
            string errores = "";
            bool result = false;
            try
            {
                foreach (DataTable dt in ObtenerDetConfigSistema().Tables)
                {
                    // Request body for one table: company, branch, configuration number and the
                    // table's content. It is an anonymous object, so its property names are what
                    // HttpPost serializes.
                    var datos = new
                    {
                        cuit = EN.Empresa.CUIT_,
                        sucurs = EN.UH.GetNumSucursal(),
                        config = FuncionesComunes.NNInt32(dt.TableName.Substring(0, dt.TableName.LastIndexOf("-"))),
                        dataTable = JsonConvert.SerializeObject(FuncionesHTTP.DataTableToJson(dt))
                    };
                    try
                    {
                        // A response that NNInt32 reads as 1 or more counts as success. Zero or
                        // any lower value marks the table as failed.
                        if (FuncionesComunes.NNInt32(FuncionesHTTP.HttpPost(UrlAPI, datos)) < 1)
                        {
                            // Failed table names accumulate with a leading semicolon each. For
                            // example, two failures give ";3-Talonarios;7-Arbol". The loop then
                            // moves on to the next table.
                            errores = errores + ";" + dt.TableName;
                        }
                    }
                    catch (Exception)
                    {
                        // An HTTP exception for one table is recorded the same way as a rejected
                        // response, so one failing request does not stop the remaining tables from
                        // being sent.
                        errores = errores + ";" + dt.TableName;
                    }
                }

                if (String.IsNullOrEmpty(errores))
                {
                    result = true;
                }
                else
                {
                    // The list of failed tables goes to WriteLog as context, together with a new
                    // exception that carries only a fixed message.
                    FuncionesComunes.WriteLog(new Exception("Errores en URL: "), "Publicar Config Portal | Iteraciones: " + errores);
                }
            }
            catch (Exception exc)
            {
                // The log entry includes CUIT_ and the branch number. The method then returns the
                // false it started with.
                FuncionesComunes.WriteLog(exc, "Publicar Config Portal | Cuit = " + this.EN.Empresa.CUIT_ + " Sucurs = " + this.EN.UH.GetNumSucursal().ToString() + ";" + exc.Message);
            }
            return result;
        }

        /// <summary>
        /// Convenience overload for callers that do not need the error text; the message from the
        /// full overload is discarded.
        /// </summary>
        public Boolean Importar(FuncionesComunes.ETiposConfigERP tipo, String valor)
        {
            string errores = "";
            return Importar(tipo, valor, ref errores);
        }

        /// <summary>
        /// Writes one configuration type's rows, given as JSON text, into the local entities.
        /// Existing records that differ are updated, missing ones are inserted, and identical ones
        /// are skipped. Each write carries a LOGS entry tied to a use-case code that is created
        /// first if it is missing. The method returns false only for empty input and true
        /// otherwise, because any failure is logged and rethrown.
        /// </summary>
        public Boolean Importar(FuncionesComunes.ETiposConfigERP tipo, String valor, ref String errores)
        {
            bool result = false;
            DataTable dt = null;
            String Antes = "";
            String Despues = "";
            // Cleared on entry. Later Agregar and Modificar calls overwrite it through ref, so
            // after a failure it holds the message from the last call that ran.
            errores = "";
            USECASE uso;
            LOGS log;

            try
            {
                // Empty input is the only path that returns false. ImportarConfigPortal turns that
                // false into an exception carrying this message.
                if (String.IsNullOrEmpty(valor))
                {
                    errores = "Se envió un input vacío";
                    return false;
                }

                // ContadorPortal input is not JSON and is not parsed. Every other type must parse
                // into a DataTable before the switch runs.
                if (tipo != FuncionesComunes.ETiposConfigERP.ContadorPortal)
                {
                    dt = FuncionesHTTP.JsonToDataTable(valor);
                    // A null or zero-row table means there is nothing to import. The method
                    // reports success without touching any entity.
                    if (dt == null || dt.Rows.Count == 0)
                    {
                        return true;
                    }
                }

                // Each entity case reuses one entity instance for all rows and sets its key fields
                // from the row before calling Validar. Validar true sends the row to the
                // compare-and-update path; false sends it to the insert path. Any failed Agregar
                // or Modificar logs and throws, which stops the remaining rows; rows already
                // written stay written unless the caller rolls back, as ImportarConfigPortal does.
                switch (tipo)
                {
                    // Comprobantes are keyed by CODIGO. An update uses use-case code 60 and an
                    // insert uses 59, and the log's PKTEXT_ holds the CODIGO.
                    case FuncionesComunes.ETiposConfigERP.Comprobantes:
                        //TBL_COMPRO
                        COMPROBANTES compro = new COMPROBANTES(this.EN);
                        foreach (DataRow dr in dt.Rows)
                        {
                            compro.CODIGO_ = FuncionesComunes.NNString(dr["CODIGO"]);
                            if (compro.Validar())
                            {
                                //busca y compara
                                DataRow drW = compro.dt.Rows[0];
                                Antes = "";
                                Despues = "";
                                Boolean isChanged = false;
                                // Loops over the incoming table's columns, so every one of them
                                // must also exist in the stored row or the indexer throws. Boxed
                                // Equals is type-sensitive: a stored Int16 5 and an incoming Int64
                                // 5 compare as different and count as a change, while DBNull on
                                // both sides compares equal.
                                foreach (DataColumn dc in dt.Columns)
                                {
                                    if (!drW[dc.ColumnName].Equals(dr[dc.ColumnName]))
                                    {
                                        isChanged = true;
                                        // Records only the columns that differ. For example,
                                        // DESCRI changing from "A" to "B" adds "DESCRI=A;" to
                                        // Antes and "DESCRI=B;" to Despues.
                                        Antes = Antes + dc.ColumnName + "=" + FuncionesComunes.NNString(drW[dc.ColumnName]) + ";";
                                        Despues = Despues + dc.ColumnName + "=" + FuncionesComunes.NNString(dr[dc.ColumnName]) + ";";
                                    }
                                }
                                // Rows with no differing column are skipped entirely: no use case
                                // is checked, no log is written and Modificar is not called.
                                if (isChanged)
                                {
                                    // SetProperty runs before Modificar so the entity carries the
                                    // incoming values. Its key was already set from the same row,
                                    // so the update targets the record Validar found.
                                    compro.SetProperty(dr);
                                    // Makes sure use-case record "60" exists before logging
                                    // against it. Validar checks for it, and only when it is
                                    // missing are the descriptive fields set and Agregar called. A
                                    // record that already exists is used as stored.
                                    uso = new USECASE(this.EN) { CODIGO_ = "60" };
                                    if (!uso.Validar())
                                    {
                                        uso.DESCRI_ = "Actualizar Pto de Venta";
                                        uso.RAMA_ = "2";
                                        uso.LABEL_ = "Página de tipo Maestro.";
                                        uso.NODO_ = "NMaestros";
                                        if (!uso.Agregar(false, ref errores))
                                        {
                                            MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                            throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        }
                                    }
                                    log = new LOGS(this.EN);
                                    log.CASOUS_ = uso.CODIGO_;
                                    log.PKTEXT_ = compro.CODIGO_;
                                    // For the example above, the audit text becomes "Cambios
                                    // Antes: DESCRI=A; Despues: DESCRI=B;;". The last field
                                    // already ends in a semicolon and the format adds one more.
                                    log.OBSERV_ = "Cambios Antes: " + Antes + " Despues: " + Despues + ";";
                                    // The empty first argument and the log entry are passed to the
                                    // entity's own Modificar. A false return is treated as a
                                    // failure of the whole import.
                                    if (!compro.Modificar("", ref errores, log))
                                    {
                                        MyLogger.logger.Error("Error al actualizar el comprobante " + compro.CODIGO_, new Exception(errores));
                                        throw new Exception("Error al actualizar el comprobante " + compro.CODIGO_, new Exception(errores));
                                    }
                                }
                            }
                            else
                            {
                                // Insert path for a CODIGO that Validar did not find: use-case 59
                                // is ensured, the row is copied into the entity, and the log text
                                // is simply "Nuevo;".
                                uso = new USECASE(this.EN) { CODIGO_ = "59" };
                                if (!uso.Validar())
                                {
                                    uso.DESCRI_ = "Actualizar Pto de Venta";
                                    uso.RAMA_ = "2";
                                    uso.LABEL_ = "Página de tipo Maestro.";
                                    uso.NODO_ = "NMaestros";
                                    if (!uso.Agregar(false, ref errores))
                                    {
                                        MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                    }
                                }
                                compro.SetProperty(dr);
                                log = new LOGS(this.EN);
                                log.CASOUS_ = uso.CODIGO_;
                                log.PKTEXT_ = compro.CODIGO_;
                                log.OBSERV_ = "Nuevo;";
                                if (!compro.Agregar(false, ref errores, log))
                                {
                                    MyLogger.logger.Error("Error al actualizar el comprobante " + compro.CODIGO_, new Exception(errores));
                                    throw new Exception("Error al actualizar el comprobante " + compro.CODIGO_, new Exception(errores));
                                }
                            }
                        }
                        break;
                    // AutoAsiento is keyed by three fields: UNINEG, COMPRO, and the TIPOASIENTO
                    // column, which is stored in CODIMP_. An update uses code 57 and an insert
                    // uses 58. The log holds UNINEG_ in PKNUME_ and COMPRO_ in PKTEXT_; CODIMP_
                    // appears only in error messages.
                    case FuncionesComunes.ETiposConfigERP.AutoAsiento:
                        //TBL_AUTOAS
                        AUTOASIENTO autoa = new AUTOASIENTO(this.EN);
                        foreach (DataRow dr in dt.Rows)
                        {
                            autoa.UNINEG_ = FuncionesComunes.NNInt16(dr["UNINEG"]);
                            autoa.COMPRO_ = FuncionesComunes.NNString(dr["COMPRO"]);
                            autoa.CODIMP_ = FuncionesComunes.NNInt16(dr["TIPOASIENTO"]);
                            if (autoa.Validar())
                            {
                                //busca y compara
                                DataRow drW = autoa.dt.Rows[0];
                                Antes = "";
                                Despues = "";
                                Boolean isChanged = false;
                                foreach (DataColumn dc in dt.Columns)
                                {
                                    if (!drW[dc.ColumnName].Equals(dr[dc.ColumnName]))
                                    {
                                        isChanged = true;
                                        Antes = Antes + dc.ColumnName + "=" + FuncionesComunes.NNString(drW[dc.ColumnName]) + ";";
                                        Despues = Despues + dc.ColumnName + "=" + FuncionesComunes.NNString(dr[dc.ColumnName]) + ";";
                                    }
                                }
                                if (isChanged)
                                {
                                    autoa.SetProperty(dr);
                                    uso = new USECASE(this.EN) { CODIGO_ = "57" };
                                    if (!uso.Validar())
                                    {
                                        // Unlike the Comprobantes case, no LABEL_ is set here. Of
                                        // the use-case records this method creates, only codes 59
                                        // and 60 created from the Comprobantes case get a label.
                                        uso.DESCRI_ = "Actualizar AutoAsiento";
                                        uso.RAMA_ = "2";
                                        uso.NODO_ = "NMaestros";
                                        if (!uso.Agregar(false, ref errores))
                                        {
                                            MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                            throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        }
                                    }
                                    log = new LOGS(this.EN);
                                    log.CASOUS_ = uso.CODIGO_;
                                    log.PKNUME_ = autoa.UNINEG_;
                                    log.PKTEXT_ = autoa.COMPRO_;
                                    log.OBSERV_ = "Cambios Antes: " + Antes + " Despues: " + Despues + ";";
                                    if (!autoa.Modificar("", ref errores, log))
                                    {
                                        MyLogger.logger.Error("Error al actualizar el asiento " + autoa.UNINEG_.ToString() + "-" + autoa.COMPRO_ + "-" + autoa.CODIMP_.ToString(), new Exception(errores));
                                        throw new Exception("Error al actualizar el asiento " + autoa.UNINEG_.ToString() + "-" + autoa.COMPRO_ + "-" + autoa.CODIMP_.ToString(), new Exception(errores));
                                    }
                                }
                            }
                            else
                            {
                                uso = new USECASE(this.EN) { CODIGO_ = "58" };
                                if (!uso.Validar())
                                {
                                    uso.DESCRI_ = "Actualizar AutoAsiento";
                                    uso.RAMA_ = "2";
                                    uso.NODO_ = "NMaestros";
                                    if (!uso.Agregar(false, ref errores))
                                    {
                                        MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                    }
                                }
                                autoa.SetProperty(dr);
                                log = new LOGS(this.EN);
                                log.CASOUS_ = uso.CODIGO_;
                                log.PKNUME_ = autoa.UNINEG_;
                                log.PKTEXT_ = autoa.COMPRO_;
                                log.OBSERV_ = "Nuevo;";
                                if (!autoa.Agregar(false, ref errores, log))
                                {
                                    MyLogger.logger.Error("Error al actualizar el autoasiento " + autoa.UNINEG_.ToString() + "-" + autoa.COMPRO_ + "-" + autoa.CODIMP_.ToString(), new Exception(errores));
                                    throw new Exception("Error al actualizar el autoasiento " + autoa.UNINEG_.ToString() + "-" + autoa.COMPRO_ + "-" + autoa.CODIMP_.ToString(), new Exception(errores));
                                }
                            }
                        }
                        break;
                    // Talonarios are keyed by NUMERO, read as Int16. An update uses code 61 and an
                    // insert uses 62, and the log's PKNUME_ holds the number.
                    case FuncionesComunes.ETiposConfigERP.Talonarios:
                        //TBL_TALONA
                        TALONARIOS taloua = new TALONARIOS(this.EN);
                        foreach (DataRow dr in dt.Rows)
                        {
                            taloua.NUMERO_ = FuncionesComunes.NNInt16(dr["NUMERO"]);
                            if (taloua.Validar())
                            {
                                //busca y compara
                                DataRow drW = taloua.dt.Rows[0];
                                Antes = "";
                                Despues = "";
                                Boolean isChanged = false;
                                foreach (DataColumn dc in dt.Columns)
                                {
                                    if (!drW[dc.ColumnName].Equals(dr[dc.ColumnName]))
                                    {
                                        isChanged = true;
                                        Antes = Antes + dc.ColumnName + "=" + FuncionesComunes.NNString(drW[dc.ColumnName]) + ";";
                                        Despues = Despues + dc.ColumnName + "=" + FuncionesComunes.NNString(dr[dc.ColumnName]) + ";";
                                    }
                                }
                                if (isChanged)
                                {
                                    taloua.SetProperty(dr);
                                    uso = new USECASE(this.EN) { CODIGO_ = "61" };
                                    if (!uso.Validar())
                                    {
                                        uso.DESCRI_ = "Actualizar Talonario";
                                        uso.RAMA_ = "2";
                                        uso.NODO_ = "NMaestros";
                                        if (!uso.Agregar(false, ref errores))
                                        {
                                            MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                            throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        }
                                    }
                                    log = new LOGS(this.EN);
                                    log.CASOUS_ = uso.CODIGO_;
                                    log.PKNUME_ = taloua.NUMERO_;
                                    log.OBSERV_ = "Cambios Antes: " + Antes + " Despues: " + Despues + ";";
                                    if (!taloua.Modificar("", ref errores, log))
                                    {
                                        MyLogger.logger.Error("Error al actualizar el Talonario " + taloua.NUMERO_.ToString(), new Exception(errores));
                                        throw new Exception("Error al actualizar el Talonario " + taloua.NUMERO_.ToString(), new Exception(errores));
                                    }
                                }
                            }
                            else
                            {
                                uso = new USECASE(this.EN) { CODIGO_ = "62" };
                                if (!uso.Validar())
                                {
                                    uso.DESCRI_ = "Actualizar Talonario";
                                    uso.RAMA_ = "2";
                                    uso.NODO_ = "NMaestros";
                                    if (!uso.Agregar(false, ref errores))
                                    {
                                        MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                    }
                                }
                                taloua.SetProperty(dr);
                                log = new LOGS(this.EN);
                                log.CASOUS_ = uso.CODIGO_;
                                log.PKNUME_ = taloua.NUMERO_;
                                log.OBSERV_ = "Nuevo;";
                                if (!taloua.Agregar(false, ref errores, log))
                                {
                                    MyLogger.logger.Error("Error al actualizar el Talonario " + taloua.NUMERO_.ToString(), new Exception(errores));
                                    throw new Exception("Error al actualizar el Talonario " + taloua.NUMERO_.ToString(), new Exception(errores));
                                }
                            }
                        }
                        break;
                    // ComproXTal is keyed by COMPRO and TALONA together. An update uses code 66
                    // and an insert uses 67. The log puts TALONA_ in PKNUME_ and COMPRO_ in
                    // PKTEXT_.
                    case FuncionesComunes.ETiposConfigERP.ComproXTal:
                        //TBL_COMPRO_X_TAL
                        COMPROXTAL compoxtal = new COMPROXTAL(this.EN);
                        foreach (DataRow dr in dt.Rows)
                        {
                            compoxtal.COMPRO_ = FuncionesComunes.NNString(dr["COMPRO"]);
                            compoxtal.TALONA_ = FuncionesComunes.NNInt16(dr["TALONA"]);
                            if (compoxtal.Validar())
                            {
                                //busca y compara
                                DataRow drW = compoxtal.dt.Rows[0];
                                Antes = "";
                                Despues = "";
                                Boolean isChanged = false;
                                foreach (DataColumn dc in dt.Columns)
                                {
                                    if (!drW[dc.ColumnName].Equals(dr[dc.ColumnName]))
                                    {
                                        isChanged = true;
                                        Antes = Antes + dc.ColumnName + "=" + FuncionesComunes.NNString(drW[dc.ColumnName]) + ";";
                                        Despues = Despues + dc.ColumnName + "=" + FuncionesComunes.NNString(dr[dc.ColumnName]) + ";";
                                    }
                                }
                                if (isChanged)
                                {
                                    compoxtal.SetProperty(dr);
                                    uso = new USECASE(this.EN) { CODIGO_ = "66" };
                                    if (!uso.Validar())
                                    {
                                        uso.DESCRI_ = "Actualizar Comprobante x Talonario";
                                        uso.RAMA_ = "2";
                                        uso.NODO_ = "NMaestros";
                                        if (!uso.Agregar(false, ref errores))
                                        {
                                            MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                            throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        }
                                    }
                                    log = new LOGS(this.EN);
                                    log.CASOUS_ = uso.CODIGO_;
                                    log.PKNUME_ = compoxtal.TALONA_;
                                    log.PKTEXT_ = compoxtal.COMPRO_;
                                    log.OBSERV_ = "Cambios Antes: " + Antes + " Despues: " + Despues + ";";
                                    if (!compoxtal.Modificar("", ref errores, log))
                                    {
                                        MyLogger.logger.Error("Error al actualizar el compoxtal " + compoxtal.COMPRO_ + "-" + compoxtal.TALONA_.ToString(), new Exception(errores));
                                        throw new Exception("Error al actualizar el compoxtal " + compoxtal.COMPRO_ + "-" + compoxtal.TALONA_.ToString(), new Exception(errores));
                                    }
                                }
                            }
                            else
                            {
                                uso = new USECASE(this.EN) { CODIGO_ = "67" };
                                if (!uso.Validar())
                                {
                                    uso.DESCRI_ = "Actualizar Comprobante x Talonario";
                                    uso.RAMA_ = "2";
                                    uso.NODO_ = "NMaestros";
                                    if (!uso.Agregar(false, ref errores))
                                    {
                                        MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                    }
                                }
                                compoxtal.SetProperty(dr);
                                log = new LOGS(this.EN);
                                log.CASOUS_ = uso.CODIGO_;
                                log.PKNUME_ = compoxtal.TALONA_;
                                log.PKTEXT_ = compoxtal.COMPRO_;
                                log.OBSERV_ = "Nuevo;";
                                if (!compoxtal.Agregar(false, ref errores, log))
                                {
                                    MyLogger.logger.Error("Error al actualizar el compoxtal " + compoxtal.COMPRO_ + "-" + compoxtal.TALONA_.ToString(), new Exception(errores));
                                    throw new Exception("Error al actualizar el compoxtal " + compoxtal.COMPRO_ + "-" + compoxtal.TALONA_.ToString(), new Exception(errores));
                                }
                            }
                        }
                        break;
                    // Impuestos are keyed by NUMERO, read as Int32 here rather than Int16. An
                    // update uses code 54 and an insert uses 64.
                    case FuncionesComunes.ETiposConfigERP.Impuestos:
                        //TBL_CODIMP
                        IMPUESTOS imp = new IMPUESTOS(this.EN);
                        foreach (DataRow dr in dt.Rows)
                        {
                            imp.NUMERO_ = FuncionesComunes.NNInt32(dr["NUMERO"]);
                            if (imp.Validar())
                            {
                                //busca y compara
                                DataRow drW = imp.dt.Rows[0];
                                Antes = "";
                                Despues = "";
                                Boolean isChanged = false;
                                foreach (DataColumn dc in dt.Columns)
                                {
                                    if (!drW[dc.ColumnName].Equals(dr[dc.ColumnName]))
                                    {
                                        isChanged = true;
                                        Antes = Antes + dc.ColumnName + "=" + FuncionesComunes.NNString(drW[dc.ColumnName]) + ";";
                                        Despues = Despues + dc.ColumnName + "=" + FuncionesComunes.NNString(dr[dc.ColumnName]) + ";";
                                    }
                                }
                                if (isChanged)
                                {
                                    imp.SetProperty(dr);
                                    uso = new USECASE(this.EN) { CODIGO_ = "54" };
                                    if (!uso.Validar())
                                    {
                                        uso.DESCRI_ = "Actualizar Impuesto";
                                        uso.RAMA_ = "2";
                                        uso.NODO_ = "NMaestros";
                                        if (!uso.Agregar(false, ref errores))
                                        {
                                            MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                            throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        }
                                    }
                                    log = new LOGS(this.EN);
                                    log.CASOUS_ = uso.CODIGO_;
                                    log.PKNUME_ = imp.NUMERO_;
                                    log.OBSERV_ = "Cambios Antes: " + Antes + " Despues: " + Despues + ";";
                                    if (!imp.Modificar("", ref errores, log))
                                    {
                                        MyLogger.logger.Error("Error al actualizar el impuesto " + imp.NUMERO_.ToString(), new Exception(errores));
                                        throw new Exception("Error al actualizar el impuesto " + imp.NUMERO_.ToString(), new Exception(errores));
                                    }
                                }
                            }
                            else
                            {
                                uso = new USECASE(this.EN) { CODIGO_ = "64" };
                                if (!uso.Validar())
                                {
                                    uso.DESCRI_ = "Actualizar Impuesto";
                                    uso.RAMA_ = "2";
                                    uso.NODO_ = "NMaestros";
                                    if (!uso.Agregar(false, ref errores))
                                    {
                                        MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                    }
                                }
                                imp.SetProperty(dr);
                                log = new LOGS(this.EN);
                                log.CASOUS_ = uso.CODIGO_;
                                log.PKNUME_ = imp.NUMERO_;
                                log.OBSERV_ = "Nuevo;";
                                if (!imp.Agregar(false, ref errores, log))
                                {
                                    MyLogger.logger.Error("Error al actualizar el impuesto " + imp.NUMERO_.ToString(), new Exception(errores));
                                    throw new Exception("Error al actualizar el impuesto " + imp.NUMERO_.ToString(), new Exception(errores));
                                }
                            }
                        }
                        break;
                    // TBL_COMPRO_IVA is keyed by CODCOM and LETRA. It uses the same codes 60 and
                    // 59 as Comprobantes, so whichever case creates a code first decides that
                    // record's stored fields.
                    case FuncionesComunes.ETiposConfigERP.TBL_COMPRO_IVA:
                        //TBL_COMPRO_IVA
                        TBL_COMPRO_IVA ctiva = new TBL_COMPRO_IVA(this.EN);
                        foreach (DataRow dr in dt.Rows)
                        {
                            ctiva.CODCOM_ = FuncionesComunes.NNString(dr["CODCOM"]);
                            ctiva.LETRA_ = FuncionesComunes.NNString(dr["LETRA"]);
                            if (ctiva.Validar())
                            {
                                //busca y compara
                                DataRow drW = ctiva.dt.Rows[0];
                                Antes = "";
                                Despues = "";
                                Boolean isChanged = false;
                                foreach (DataColumn dc in dt.Columns)
                                {
                                    if (!drW[dc.ColumnName].Equals(dr[dc.ColumnName]))
                                    {
                                        isChanged = true;
                                        Antes = Antes + dc.ColumnName + "=" + FuncionesComunes.NNString(drW[dc.ColumnName]) + ";";
                                        Despues = Despues + dc.ColumnName + "=" + FuncionesComunes.NNString(dr[dc.ColumnName]) + ";";
                                    }
                                }
                                if (isChanged)
                                {
                                    ctiva.SetProperty(dr);
                                    uso = new USECASE(this.EN) { CODIGO_ = "60" };
                                    if (!uso.Validar())
                                    {
                                        uso.DESCRI_ = "Actualizar Pto de Venta";
                                        uso.RAMA_ = "2";
                                        uso.NODO_ = "NMaestros";
                                        if (!uso.Agregar(false, ref errores))
                                        {
                                            MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                            throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        }
                                    }
                                    log = new LOGS(this.EN);
                                    log.CASOUS_ = uso.CODIGO_;
                                    // Builds a composite key text. For example, CODCOM "01" and
                                    // LETRA "A" give "CODCOM:01;LETRA:A".
                                    log.PKTEXT_ = "CODCOM:" + ctiva.CODCOM_ + ";LETRA:" + ctiva.LETRA_;
                                    log.OBSERV_ = "Cambios Antes: " + Antes + " Despues: " + Despues + ";";
                                    if (!ctiva.Modificar("", ref errores, log))
                                    {
                                        MyLogger.logger.Error("Error al actualizar el TBL_COMPRO_IVA " + ctiva.CODCOM_ + " " + ctiva.LETRA_, new Exception(errores));
                                        throw new Exception("Error al actualizar el TBL_COMPRO_IVA " + ctiva.CODCOM_ + " " + ctiva.LETRA_, new Exception(errores));
                                    }
                                }
                            }
                            else
                            {
                                uso = new USECASE(this.EN) { CODIGO_ = "59" };
                                if (!uso.Validar())
                                {
                                    uso.DESCRI_ = "Actualizar Pto de Venta";
                                    uso.RAMA_ = "2";
                                    uso.NODO_ = "NMaestros";
                                    if (!uso.Agregar(false, ref errores))
                                    {
                                        MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                    }
                                }
                                ctiva.SetProperty(dr);
                                log = new LOGS(this.EN);
                                log.CASOUS_ = uso.CODIGO_;
                                log.PKTEXT_ = "CODCOM:" + ctiva.CODCOM_ + ";LETRA:" + ctiva.LETRA_;
                                log.OBSERV_ = "Nuevo;";
                                if (!ctiva.Agregar(false, ref errores, log))
                                {
                                    MyLogger.logger.Error("Error al actualizar el TBL_COMPRO_IVA " + ctiva.CODCOM_ + " " + ctiva.LETRA_, new Exception(errores));
                                    throw new Exception("Error al actualizar el TBL_COMPRO_IVA " + ctiva.CODCOM_ + " " + ctiva.LETRA_, new Exception(errores));
                                }
                            }
                        }
                        break;
                    // Arbol is keyed by CODIGO. An update uses code 68, whose NODO_ is also set to
                    // "68". An insert uses code 64, the same code as an Impuestos insert.
                    case FuncionesComunes.ETiposConfigERP.Arbol:
                        //TBL_ARBOL
                        ARBOL arb = new ARBOL(this.EN);
                        foreach (DataRow dr in dt.Rows)
                        {
                            arb.CODIGO_ = FuncionesComunes.NNString(dr["CODIGO"]);
                            if (arb.Validar())
                            {
                                //busca y compara
                                DataRow drW = arb.dt.Rows[0];
                                Antes = "";
                                Despues = "";
                                Boolean isChanged = false;
                                foreach (DataColumn dc in dt.Columns)
                                {
                                    if (!drW[dc.ColumnName].Equals(dr[dc.ColumnName]))
                                    {
                                        isChanged = true;
                                        Antes = Antes + dc.ColumnName + "=" + FuncionesComunes.NNString(drW[dc.ColumnName]) + ";";
                                        Despues = Despues + dc.ColumnName + "=" + FuncionesComunes.NNString(dr[dc.ColumnName]) + ";";
                                    }
                                }
                                if (isChanged)
                                {
                                    arb.SetProperty(dr);
                                    uso = new USECASE(this.EN) { CODIGO_ = "68" };
                                    if (!uso.Validar())
                                    {
                                        uso.DESCRI_ = "Actualizar Arbol";
                                        uso.RAMA_ = "2";
                                        uso.NODO_ = "68";
                                        if (!uso.Agregar(false, ref errores))
                                        {
                                            MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                            throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        }
                                    }
                                    log = new LOGS(this.EN);
                                    log.CASOUS_ = uso.CODIGO_;
                                    log.PKTEXT_ = arb.CODIGO_;
                                    log.OBSERV_ = "Cambios Antes: " + Antes + " Despues: " + Despues + ";";
                                    if (!arb.Modificar("", ref errores, log))
                                    {
                                        MyLogger.logger.Error("Error al actualizar el Arbol" + arb.CODIGO_, new Exception(errores));
                                        throw new Exception("Error al actualizar el Arbol" + arb.CODIGO_, new Exception(errores));
                                    }
                                }
                            }
                            else
                            {
                                // Use-case records are created only when Validar finds them
                                // missing. If code 64 already exists from an Impuestos import, the
                                // Arbol description and NContable node set here are never stored,
                                // and the reverse holds as well.
                                uso = new USECASE(this.EN) { CODIGO_ = "64" };
                                if (!uso.Validar())
                                {
                                    uso.DESCRI_ = "Actualizar Arbol";
                                    uso.RAMA_ = "2";
                                    uso.NODO_ = "NContable";
                                    if (!uso.Agregar(false, ref errores))
                                    {
                                        MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                    }
                                }
                                arb.SetProperty(dr);
                                log = new LOGS(this.EN);
                                log.CASOUS_ = uso.CODIGO_;
                                log.PKTEXT_ = arb.CODIGO_;
                                log.OBSERV_ = "Nuevo;";
                                if (!arb.Agregar(false, ref errores, log))
                                {
                                    MyLogger.logger.Error("Error al actualizar el Arbol" + arb.CODIGO_, new Exception(errores));
                                    throw new Exception("Error al actualizar el Arbol" + arb.CODIGO_, new Exception(errores));
                                }
                            }
                        }
                        break;
                    // UsosDefinidos imports USECASE records themselves, so the entity use and the
                    // audit use case uso are separate USECASE instances. An update uses code 69
                    // and an insert uses 62, which the Talonarios insert path also uses.
                    case FuncionesComunes.ETiposConfigERP.UsosDefinidos:
                        //TBL_USECASE
                        USECASE use = new USECASE(this.EN);
                        foreach (DataRow dr in dt.Rows)
                        {
                            use.CODIGO_ = FuncionesComunes.NNString(dr["CODIGO"]);
                            if (use.Validar())
                            {
                                //busca y compara
                                DataRow drW = use.dt.Rows[0];
                                Antes = "";
                                Despues = "";
                                Boolean isChanged = false;
                                foreach (DataColumn dc in dt.Columns)
                                {
                                    if (!drW[dc.ColumnName].Equals(dr[dc.ColumnName]))
                                    {
                                        isChanged = true;
                                        Antes = Antes + dc.ColumnName + "=" + FuncionesComunes.NNString(drW[dc.ColumnName]) + ";";
                                        Despues = Despues + dc.ColumnName + "=" + FuncionesComunes.NNString(dr[dc.ColumnName]) + ";";
                                    }
                                }
                                if (isChanged)
                                {
                                    use.SetProperty(dr);
                                    uso = new USECASE(this.EN) { CODIGO_ = "69" };
                                    if (!uso.Validar())
                                    {
                                        uso.DESCRI_ = "Actualizar Usos";
                                        uso.RAMA_ = "2";
                                        uso.NODO_ = "NNodos";
                                        if (!uso.Agregar(false, ref errores))
                                        {
                                            MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                            throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        }
                                    }
                                    log = new LOGS(this.EN);
                                    log.CASOUS_ = uso.CODIGO_;
                                    log.PKTEXT_ = use.CODIGO_;
                                    log.OBSERV_ = "Cambios Antes: " + Antes + " Despues: " + Despues + ";";
                                    if (!use.Modificar("", ref errores, log))
                                    {
                                        MyLogger.logger.Error("Error al actualizar el uso " + use.CODIGO_, new Exception(errores));
                                        throw new Exception("Error al actualizar el uso " + use.CODIGO_, new Exception(errores));
                                    }
                                }
                            }
                            else
                            {
                                // An incoming use-case row may carry the same CODIGO as an audit
                                // code such as 62. In that case it updates or creates the same
                                // record that the audit lookups read.
                                uso = new USECASE(this.EN) { CODIGO_ = "62" };
                                if (!uso.Validar())
                                {
                                    uso.DESCRI_ = "Actualizar Usos";
                                    uso.RAMA_ = "2";
                                    uso.NODO_ = "NNodos";
                                    if (!uso.Agregar(false, ref errores))
                                    {
                                        MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                    }
                                }
                                use.SetProperty(dr);
                                log = new LOGS(this.EN);
                                log.CASOUS_ = uso.CODIGO_;
                                log.PKTEXT_ = use.CODIGO_;
                                log.OBSERV_ = "Nuevo;";
                                if (!use.Agregar(false, ref errores, log))
                                {
                                    MyLogger.logger.Error("Error al recuperar o crear uso " + use.CODIGO_, new Exception(errores));
                                    throw new Exception("Error al recuperar o crear uso " + use.CODIGO_, new Exception(errores));
                                }
                            }
                        }
                        break;
                    // Parametros are keyed by EMPRES (Int16) and CODIGO. An update uses code 70
                    // and an insert uses 65. The log puts EMPRES_ in PKNUME_ and CODIGO_ in
                    // PKTEXT_.
                    case FuncionesComunes.ETiposConfigERP.Parametros:
                        PARAMETROS parame = new PARAMETROS(this.EN);
                        foreach (DataRow dr in dt.Rows)
                        {
                            parame.EMPRES_ = FuncionesComunes.NNInt16(dr["EMPRES"]);
                            parame.CODIGO_ = FuncionesComunes.NNString(dr["CODIGO"]);
                            if (parame.Validar())
                            {
                                //busca y compara
                                DataRow drW = parame.dt.Rows[0];
                                Antes = "";
                                Despues = "";
                                Boolean isChanged = false;
                                foreach (DataColumn dc in dt.Columns)
                                {
                                    if (!drW[dc.ColumnName].Equals(dr[dc.ColumnName]))
                                    {
                                        isChanged = true;
                                        Antes = Antes + dc.ColumnName + "=" + FuncionesComunes.NNString(drW[dc.ColumnName]) + ";";
                                        Despues = Despues + dc.ColumnName + "=" + FuncionesComunes.NNString(dr[dc.ColumnName]) + ";";
                                    }
                                }
                                if (isChanged)
                                {
                                    parame.SetProperty(dr);
                                    uso = new USECASE(this.EN) { CODIGO_ = "70" };
                                    if (!uso.Validar())
                                    {
                                        uso.DESCRI_ = "Actualizar Parametro";
                                        uso.RAMA_ = "2";
                                        uso.NODO_ = "NProceso";
                                        if (!uso.Agregar(false, ref errores))
                                        {
                                            MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                            throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        }
                                    }
                                    log = new LOGS(this.EN);
                                    log.CASOUS_ = uso.CODIGO_;
                                    log.PKNUME_ = parame.EMPRES_;
                                    log.PKTEXT_ = parame.CODIGO_;
                                    log.OBSERV_ = "Cambios Antes: " + Antes + " Despues: " + Despues + ";";
                                    if (!parame.Modificar("", ref errores, log))
                                    {
                                        MyLogger.logger.Error("Error al actualizar el parametro " + parame.CODIGO_, new Exception(errores));
                                        throw new Exception("Error al actualizar el parametro " + parame.CODIGO_, new Exception(errores));
                                    }
                                }
                            }
                            else
                            {
                                uso = new USECASE(this.EN) { CODIGO_ = "65" };
                                if (!uso.Validar())
                                {
                                    uso.DESCRI_ = "Actualizar Parametro";
                                    uso.RAMA_ = "2";
                                    uso.NODO_ = "NProceso";
                                    if (!uso.Agregar(false, ref errores))
                                    {
                                        MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                    }
                                }
                                parame.SetProperty(dr);
                                log = new LOGS(this.EN);
                                log.CASOUS_ = uso.CODIGO_;
                                log.PKNUME_ = parame.EMPRES_;
                                log.PKTEXT_ = parame.CODIGO_;
                                log.OBSERV_ = "Nuevo;";
                                if (!parame.Agregar(false, ref errores, log))
                                {
                                    MyLogger.logger.Error("Error al actualizar el parametro " + parame.CODIGO_, new Exception(errores));
                                    throw new Exception("Error al actualizar el parametro " + parame.CODIGO_, new Exception(errores));
                                }
                            }
                        }
                        break;
                    // Exportaciones are keyed by NUMERO as Int32. An update uses code 71 and an
                    // insert uses 63, the same pair the EntradaExportaciones case uses.
                    case FuncionesComunes.ETiposConfigERP.Exportaciones:
                        EXPORTACIONES dtExp = new EXPORTACIONES(this.EN);
                        foreach (DataRow dr in dt.Rows)
                        {
                            dtExp.NUMERO_ = FuncionesComunes.NNInt32(dr["NUMERO"]);
                            if (dtExp.Validar())
                            {
                                //busca y compara
                                DataRow drW = dtExp.dt.Rows[0];
                                Antes = "";
                                Despues = "";
                                Boolean isChanged = false;
                                foreach (DataColumn dc in dt.Columns)
                                {
                                    if (!drW[dc.ColumnName].Equals(dr[dc.ColumnName]))
                                    {
                                        isChanged = true;
                                        Antes = Antes + dc.ColumnName + "=" + FuncionesComunes.NNString(drW[dc.ColumnName]) + ";";
                                        Despues = Despues + dc.ColumnName + "=" + FuncionesComunes.NNString(dr[dc.ColumnName]) + ";";
                                    }
                                }
                                if (isChanged)
                                {
                                    dtExp.SetProperty(dr);
                                    uso = new USECASE(this.EN) { CODIGO_ = "71" };
                                    if (!uso.Validar())
                                    {
                                        uso.DESCRI_ = "Actualizar Exportaciones";
                                        uso.RAMA_ = "2";
                                        uso.NODO_ = "NMaestros";
                                        if (!uso.Agregar(false, ref errores))
                                        {
                                            MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                            throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        }
                                    }
                                    log = new LOGS(this.EN);
                                    log.CASOUS_ = uso.CODIGO_;
                                    log.PKNUME_ = dtExp.NUMERO_;
                                    log.OBSERV_ = "Cambios Antes: " + Antes + " Despues: " + Despues + ";";
                                    if (!dtExp.Modificar("", ref errores, log))
                                    {
                                        MyLogger.logger.Error("Error al actualizar la exportación " + dtExp.NUMERO_.ToString(), new Exception(errores));
                                        throw new Exception("Error al actualizar la exportación " + dtExp.NUMERO_.ToString(), new Exception(errores));
                                    }
                                }
                            }
                            else
                            {
                                uso = new USECASE(this.EN) { CODIGO_ = "63" };
                                if (!uso.Validar())
                                {
                                    uso.DESCRI_ = "Actualizar Exportaciones";
                                    uso.RAMA_ = "2";
                                    uso.NODO_ = "NMaestros";
                                    if (!uso.Agregar(false, ref errores))
                                    {
                                        MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                    }
                                }
                                dtExp.SetProperty(dr);
                                log = new LOGS(this.EN);
                                log.CASOUS_ = uso.CODIGO_;
                                log.PKNUME_ = dtExp.NUMERO_;
                                log.OBSERV_ = "Nuevo;";
                                if (!dtExp.Agregar(false, ref errores, log))
                                {
                                    MyLogger.logger.Error("Error al actualizar la exportación " + dtExp.NUMERO_.ToString(), new Exception(errores));
                                    throw new Exception("Error al actualizar la exportación " + dtExp.NUMERO_.ToString(), new Exception(errores));
                                }
                            }
                        }
                        break;
                    // DExportaciones are keyed by NUMERO as Int32. An update uses code 35 and an
                    // insert uses 34.
                    case FuncionesComunes.ETiposConfigERP.DExportaciones:
                        DETEXPORTACIONES detdtExp = new DETEXPORTACIONES(this.EN);
                        foreach (DataRow dr in dt.Rows)
                        {
                            detdtExp.NUMERO_ = FuncionesComunes.NNInt32(dr["NUMERO"]);
                            if (detdtExp.Validar())
                            {
                                //busca y compara
                                DataRow drW = detdtExp.dt.Rows[0];
                                Antes = "";
                                Despues = "";
                                Boolean isChanged = false;
                                foreach (DataColumn dc in dt.Columns)
                                {
                                    if (!drW[dc.ColumnName].Equals(dr[dc.ColumnName]))
                                    {
                                        isChanged = true;
                                        Antes = Antes + dc.ColumnName + "=" + FuncionesComunes.NNString(drW[dc.ColumnName]) + ";";
                                        Despues = Despues + dc.ColumnName + "=" + FuncionesComunes.NNString(dr[dc.ColumnName]) + ";";
                                    }
                                }
                                if (isChanged)
                                {
                                    detdtExp.SetProperty(dr);
                                    uso = new USECASE(this.EN) { CODIGO_ = "35" };
                                    if (!uso.Validar())
                                    {
                                        uso.DESCRI_ = "Actualizar Detalle Exportaciones";
                                        uso.RAMA_ = "2";
                                        uso.NODO_ = "NMaestros";
                                        if (!uso.Agregar(false, ref errores))
                                        {
                                            MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                            throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        }
                                    }
                                    log = new LOGS(this.EN);
                                    log.CASOUS_ = uso.CODIGO_;
                                    log.PKNUME_ = detdtExp.NUMERO_;
                                    log.OBSERV_ = "Cambios Antes: " + Antes + " Despues: " + Despues + ";";
                                    if (!detdtExp.Modificar("", ref errores, log))
                                    {
                                        MyLogger.logger.Error("Error al actualizar la d-exportacion " + detdtExp.NUMERO_.ToString(), new Exception(errores));
                                        throw new Exception("Error al actualizar la d-exportacion " + detdtExp.NUMERO_.ToString(), new Exception(errores));
                                    }
                                }
                            }
                            else
                            {
                                uso = new USECASE(this.EN) { CODIGO_ = "34" };
                                if (!uso.Validar())
                                {
                                    uso.DESCRI_ = "Actualizar Detalle Exportaciones";
                                    uso.RAMA_ = "2";
                                    uso.NODO_ = "NMaestros";
                                    if (!uso.Agregar(false, ref errores))
                                    {
                                        MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                    }
                                }
                                detdtExp.SetProperty(dr);
                                log = new LOGS(this.EN);
                                log.CASOUS_ = uso.CODIGO_;
                                log.PKNUME_ = detdtExp.NUMERO_;
                                log.OBSERV_ = "Nuevo;";
                                if (!detdtExp.Agregar(false, ref errores, log))
                                {
                                    // This log call passes the error text inside the message
                                    // string instead of as an exception object. The exception
                                    // thrown next carries it the usual way.
                                    MyLogger.logger.Error("Error al actualizar la d-exportacion " + detdtExp.NUMERO_.ToString() + " | " + errores);
                                    throw new Exception("Error al actualizar la d-exportacion " + detdtExp.NUMERO_.ToString(), new Exception(errores));
                                }
                            }
                        }
                        break;
                    // EntradaExportaciones are keyed by NUMERO. They share codes 71 and 63 with
                    // Exportaciones, so the description stored for those codes depends on which
                    // case ran first.
                    case FuncionesComunes.ETiposConfigERP.EntradaExportaciones:
                        ENTRADAEXPORTACIONES ent = new ENTRADAEXPORTACIONES(this.EN);
                        foreach (DataRow dr in dt.Rows)
                        {
                            ent.NUMERO_ = FuncionesComunes.NNInt32(dr["NUMERO"]);
                            if (ent.Validar())
                            {
                                //busca y compara
                                DataRow drW = ent.dt.Rows[0];
                                Antes = "";
                                Despues = "";
                                Boolean isChanged = false;
                                foreach (DataColumn dc in dt.Columns)
                                {
                                    if (!drW[dc.ColumnName].Equals(dr[dc.ColumnName]))
                                    {
                                        isChanged = true;
                                        Antes = Antes + dc.ColumnName + "=" + FuncionesComunes.NNString(drW[dc.ColumnName]) + ";";
                                        Despues = Despues + dc.ColumnName + "=" + FuncionesComunes.NNString(dr[dc.ColumnName]) + ";";
                                    }
                                }
                                if (isChanged)
                                {
                                    ent.SetProperty(dr);
                                    uso = new USECASE(this.EN) { CODIGO_ = "71" };
                                    if (!uso.Validar())
                                    {
                                        uso.DESCRI_ = "Actualizar Tipo Entrada Exportaciones";
                                        uso.RAMA_ = "2";
                                        uso.NODO_ = "NMaestros";
                                        if (!uso.Agregar(false, ref errores))
                                        {
                                            MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                            throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        }
                                    }
                                    log = new LOGS(this.EN);
                                    log.CASOUS_ = uso.CODIGO_;
                                    log.PKNUME_ = ent.NUMERO_;
                                    log.OBSERV_ = "Cambios Antes: " + Antes + " Despues: " + Despues + ";";
                                    if (!ent.Modificar("", ref errores, log))
                                    {
                                        MyLogger.logger.Error("Error al actualizar el tipo entrada exportación " + ent.NUMERO_.ToString(), new Exception(errores));
                                        throw new Exception("Error al actualizar el tipo entrada exportación " + ent.NUMERO_.ToString(), new Exception(errores));
                                    }
                                }
                            }
                            else
                            {
                                uso = new USECASE(this.EN) { CODIGO_ = "63" };
                                if (!uso.Validar())
                                {
                                    uso.DESCRI_ = "Actualizar Tipo de Entrada de Exportaciones";
                                    uso.RAMA_ = "2";
                                    uso.NODO_ = "NMaestros";
                                    if (!uso.Agregar(false, ref errores))
                                    {
                                        MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                    }
                                }
                                ent.SetProperty(dr);
                                log = new LOGS(this.EN);
                                log.CASOUS_ = uso.CODIGO_;
                                log.PKNUME_ = ent.NUMERO_;
                                log.OBSERV_ = "Nuevo;";
                                if (!ent.Agregar(false, ref errores, log))
                                {
                                    MyLogger.logger.Error("Error al actualizar el tipo de entrada en exportación " + ent.NUMERO_.ToString(), new Exception(errores));
                                    throw new Exception("Error al actualizar el tipo de entrada en exportación " + ent.NUMERO_.ToString(), new Exception(errores));
                                }
                            }
                        }
                        break;
                    // EstiloImpresion reads its key from the ESTILOID column into NUMERO_ as
                    // Int16. An update uses code 72 and an insert uses 70, which is also the
                    // Parametros update code.
                    case FuncionesComunes.ETiposConfigERP.EstiloImpresion:
                        ESTILOIMPRESION esti = new ESTILOIMPRESION(this.EN);
                        foreach (DataRow dr in dt.Rows)
                        {
                            esti.NUMERO_ = FuncionesComunes.NNInt16(dr["ESTILOID"]);
                            if (esti.Validar())
                            {
                                //busca y compara
                                DataRow drW = esti.dt.Rows[0];
                                Antes = "";
                                Despues = "";
                                Boolean isChanged = false;
                                foreach (DataColumn dc in dt.Columns)
                                {
                                    if (!drW[dc.ColumnName].Equals(dr[dc.ColumnName]))
                                    {
                                        isChanged = true;
                                        Antes = Antes + dc.ColumnName + "=" + FuncionesComunes.NNString(drW[dc.ColumnName]) + ";";
                                        Despues = Despues + dc.ColumnName + "=" + FuncionesComunes.NNString(dr[dc.ColumnName]) + ";";
                                    }
                                }
                                if (isChanged)
                                {
                                    esti.SetProperty(dr);
                                    uso = new USECASE(this.EN) { CODIGO_ = "72" };
                                    if (!uso.Validar())
                                    {
                                        uso.DESCRI_ = "Actualizar ESTILOIMPRESION";
                                        uso.RAMA_ = "2";
                                        uso.NODO_ = "NContable";
                                        if (!uso.Agregar(false, ref errores))
                                        {
                                            MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                            throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        }
                                    }
                                    log = new LOGS(this.EN);
                                    log.CASOUS_ = uso.CODIGO_;
                                    log.PKNUME_ = esti.NUMERO_;
                                    log.OBSERV_ = "Cambios Antes: " + Antes + " Despues: " + Despues + ";";
                                    if (!esti.Modificar("", ref errores, log))
                                    {
                                        MyLogger.logger.Error("Error al actualizar el ESTILOIMPRESION " + esti.NUMERO_.ToString(), new Exception(errores));
                                        throw new Exception("Error al actualizar el ESTILOIMPRESION " + esti.NUMERO_.ToString(), new Exception(errores));
                                    }
                                }
                            }
                            else
                            {
                                uso = new USECASE(this.EN) { CODIGO_ = "70" };
                                if (!uso.Validar())
                                {
                                    uso.DESCRI_ = "ACtualizar ESTILOIMPRESION";
                                    uso.RAMA_ = "2";
                                    uso.NODO_ = "NContable";
                                    if (!uso.Agregar(false, ref errores))
                                    {
                                        MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                    }
                                }
                                esti.SetProperty(dr);
                                log = new LOGS(this.EN);
                                log.CASOUS_ = uso.CODIGO_;
                                log.PKNUME_ = esti.NUMERO_;
                                log.OBSERV_ = "Nuevo;";
                                if (!esti.Agregar(false, ref errores, log))
                                {
                                    MyLogger.logger.Error("Error al actualizar el ESTILOIMPRESION " + esti.NUMERO_.ToString(), new Exception(errores));
                                    throw new Exception("Error al actualizar el ESTILOIMPRESION " + esti.NUMERO_.ToString(), new Exception(errores));
                                }
                            }
                        }
                        break;
                    // DetCubo is keyed by NUMERO as Int16. An update uses code 73 and an insert
                    // uses 72, which is also the EstiloImpresion update code.
                    case FuncionesComunes.ETiposConfigERP.DetCubo:
                        DETCUBOS det = new DETCUBOS(this.EN);
                        foreach (DataRow dr in dt.Rows)
                        {
                            det.NUMERO_ = FuncionesComunes.NNInt16(dr["NUMERO"]);
                            if (det.Validar())
                            {
                                //busca y compara
                                DataRow drW = det.dt.Rows[0];
                                Antes = "";
                                Despues = "";
                                Boolean isChanged = false;
                                foreach (DataColumn dc in dt.Columns)
                                {
                                    if (!drW[dc.ColumnName].Equals(dr[dc.ColumnName]))
                                    {
                                        isChanged = true;
                                        Antes = Antes + dc.ColumnName + "=" + FuncionesComunes.NNString(drW[dc.ColumnName]) + ";";
                                        Despues = Despues + dc.ColumnName + "=" + FuncionesComunes.NNString(dr[dc.ColumnName]) + ";";
                                    }
                                }
                                if (isChanged)
                                {
                                    det.SetProperty(dr);
                                    uso = new USECASE(this.EN) { CODIGO_ = "73" };
                                    if (!uso.Validar())
                                    {
                                        uso.DESCRI_ = "Actualizar Detalle de Cubos";
                                        uso.RAMA_ = "2";
                                        uso.NODO_ = "NContable";
                                        if (!uso.Agregar(false, ref errores))
                                        {
                                            MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                            throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        }
                                    }
                                    log = new LOGS(this.EN);
                                    log.CASOUS_ = uso.CODIGO_;
                                    log.PKNUME_ = det.NUMERO_;
                                    log.OBSERV_ = "Cambios Antes: " + Antes + " Despues: " + Despues + ";";
                                    if (!det.Modificar("", ref errores, log))
                                    {
                                        MyLogger.logger.Error("Error al actualizar el DetCubo " + det.NUMERO_.ToString(), new Exception(errores));
                                        throw new Exception("Error al actualizar el DetCubo " + det.NUMERO_.ToString(), new Exception(errores));
                                    }
                                }
                            }
                            else
                            {
                                uso = new USECASE(this.EN) { CODIGO_ = "72" };
                                if (!uso.Validar())
                                {
                                    uso.DESCRI_ = "ACtualizar Detalle de Cubos";
                                    uso.RAMA_ = "2";
                                    uso.NODO_ = "NContable";
                                    if (!uso.Agregar(false, ref errores))
                                    {
                                        MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                    }
                                }
                                det.SetProperty(dr);
                                log = new LOGS(this.EN);
                                log.CASOUS_ = uso.CODIGO_;
                                log.PKNUME_ = det.NUMERO_;
                                log.OBSERV_ = "Nuevo;";
                                if (!det.Agregar(false, ref errores, log))
                                {
                                    MyLogger.logger.Error("Error al actualizar el DetCubo " + det.NUMERO_.ToString());
                                    throw new Exception("Error al actualizar el DetCubo " + det.NUMERO_.ToString(), new Exception(errores));
                                }
                            }
                        }
                        break;
                    // DestinosTran is keyed by NUMERO. An update uses code 74 and an insert uses
                    // 73. Here NODO_ is set to the code text itself rather than to a named node.
                    case FuncionesComunes.ETiposConfigERP.DestinosTran:
                        DESTINOS_TRAN dtt = new DESTINOS_TRAN(this.EN);
                        foreach (DataRow dr in dt.Rows)
                        {
                            dtt.NUMERO_ = FuncionesComunes.NNInt16(dr["NUMERO"]);
                            if (dtt.Validar())
                            {
                                //busca y compara
                                DataRow drW = dtt.dt.Rows[0];
                                Antes = "";
                                Despues = "";
                                Boolean isChanged = false;
                                foreach (DataColumn dc in dt.Columns)
                                {
                                    if (!drW[dc.ColumnName].Equals(dr[dc.ColumnName]))
                                    {
                                        isChanged = true;
                                        Antes = Antes + dc.ColumnName + "=" + FuncionesComunes.NNString(drW[dc.ColumnName]) + ";";
                                        Despues = Despues + dc.ColumnName + "=" + FuncionesComunes.NNString(dr[dc.ColumnName]) + ";";
                                    }
                                }
                                if (isChanged)
                                {
                                    dtt.SetProperty(dr);
                                    uso = new USECASE(this.EN) { CODIGO_ = "74" };
                                    if (!uso.Validar())
                                    {
                                        uso.DESCRI_ = "Actualizar Destinos Transporte";
                                        uso.RAMA_ = "2";
                                        uso.NODO_ = "74";
                                        if (!uso.Agregar(false, ref errores))
                                        {
                                            MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_);
                                            throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        }
                                    }
                                    log = new LOGS(this.EN);
                                    log.CASOUS_ = uso.CODIGO_;
                                    log.PKNUME_ = dtt.NUMERO_;
                                    log.OBSERV_ = "Cambios Antes: " + Antes + " Despues: " + Despues + ";";
                                    if (!dtt.Modificar("", ref errores, log))
                                    {
                                        MyLogger.logger.Error("Error al actualizar Destinos Transporte " + dtt.NUMERO_.ToString());
                                        throw new Exception("Error al actualizar Destinos Transporte " + dtt.NUMERO_.ToString(), new Exception(errores));
                                    }
                                }
                            }
                            else
                            {
                                uso = new USECASE(this.EN) { CODIGO_ = "73" };
                                if (!uso.Validar())
                                {
                                    uso.DESCRI_ = "ACtualizar Destinos Transporte";
                                    uso.RAMA_ = "2";
                                    uso.NODO_ = "73";
                                    if (!uso.Agregar(false, ref errores))
                                    {
                                        MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_);
                                        throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                    }
                                }
                                dtt.SetProperty(dr);
                                log = new LOGS(this.EN);
                                log.CASOUS_ = uso.CODIGO_;
                                log.PKNUME_ = dtt.NUMERO_;
                                log.OBSERV_ = "Nuevo;";
                                if (!dtt.Agregar(false, ref errores, log))
                                {
                                    MyLogger.logger.Error("Error al actualizar Destinos Transporte " + dtt.NUMERO_.ToString());
                                    throw new Exception("Error al actualizar Destinos Transporte " + dtt.NUMERO_.ToString(), new Exception(errores));
                                }
                            }
                        }
                        break;
                    // PlanTran is keyed by NUMERO. An update uses code 75 and an insert uses 74,
                    // with NODO_ again equal to the code.
                    case FuncionesComunes.ETiposConfigERP.PlanTran:
                        PLANTRAN dtpt = new PLANTRAN(this.EN);
                        foreach (DataRow dr in dt.Rows)
                        {
                            dtpt.NUMERO_ = FuncionesComunes.NNInt16(dr["NUMERO"]);
                            if (dtpt.Validar())
                            {
                                //busca y compara
                                DataRow drW = dtpt.dt.Rows[0];
                                Antes = "";
                                Despues = "";
                                Boolean isChanged = false;
                                foreach (DataColumn dc in dt.Columns)
                                {
                                    if (!drW[dc.ColumnName].Equals(dr[dc.ColumnName]))
                                    {
                                        isChanged = true;
                                        Antes = Antes + dc.ColumnName + "=" + FuncionesComunes.NNString(drW[dc.ColumnName]) + ";";
                                        Despues = Despues + dc.ColumnName + "=" + FuncionesComunes.NNString(dr[dc.ColumnName]) + ";";
                                    }
                                }
                                if (isChanged)
                                {
                                    dtpt.SetProperty(dr);
                                    uso = new USECASE(this.EN) { CODIGO_ = "75" };
                                    if (!uso.Validar())
                                    {
                                        uso.DESCRI_ = "Actualizar Plan Tarifario de Transporte";
                                        uso.RAMA_ = "2";
                                        uso.NODO_ = "75";
                                        if (!uso.Agregar(false, ref errores))
                                        {
                                            MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                            throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        }
                                    }
                                    log = new LOGS(this.EN);
                                    log.CASOUS_ = uso.CODIGO_;
                                    log.PKNUME_ = dtpt.NUMERO_;
                                    log.OBSERV_ = "Cambios Antes: " + Antes + " Despues: " + Despues + ";";
                                    if (!dtpt.Modificar("", ref errores, log))
                                    {
                                        MyLogger.logger.Error("Error al actualizar el Plan Tarifario de Trasporte " + dtpt.NUMERO_.ToString(), new Exception(errores));
                                        throw new Exception("Error al actualizar el Plan Tarifario de Trasporte " + dtpt.NUMERO_.ToString(), new Exception(errores));
                                    }
                                }
                            }
                            else
                            {
                                uso = new USECASE(this.EN) { CODIGO_ = "74" };
                                if (!uso.Validar())
                                {
                                    uso.DESCRI_ = "ACtualizar Plan Tarifario de Transporte";
                                    uso.RAMA_ = "2";
                                    uso.NODO_ = "74";
                                    if (!uso.Agregar(false, ref errores))
                                    {
                                        MyLogger.logger.Error("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                        throw new Exception("Error al recuperar o crear uso " + uso.CODIGO_, new Exception(errores));
                                    }
                                }
                                dtpt.SetProperty(dr);
                                log = new LOGS(this.EN);
                                log.CASOUS_ = uso.CODIGO_;
                                log.PKNUME_ = dtpt.NUMERO_;
                                log.OBSERV_ = "Nuevo;";
                                if (!dtpt.Agregar(false, ref errores, log))
                                {
                                    MyLogger.logger.Error("Error al actualizar el Plan Tarifario de Trasporte " + dtpt.NUMERO_.ToString(), new Exception(errores));
                                    throw new Exception("Error al actualizar el Plan Tarifario de Trasporte " + dtpt.NUMERO_.ToString(), new Exception(errores));
                                }
                            }
                        }
                        break;
                    // For this type the incoming valor is not used. The single-row table is filled
                    // from the file at xmlPath, or with an empty string when that path does not
                    // exist.
                    case FuncionesComunes.ETiposConfigERP.ContadorPortal:
                        var dtCont = new DataTable(((int)FuncionesComunes.ETiposConfigERP.ContadorPortal).ToString() + "-" + FuncionesComunes.ETiposConfigERP.ContadorPortal.ToString())
                        {
                            Columns = { "Valor" }
                        };
                        var drCont = dtCont.NewRow();
                        drCont[0] = File.Exists(xmlPath) ? File.ReadAllText(xmlPath) : "";
                        dtCont.Rows.Add(drCont);
                        break;
                    // Types without a case succeed without doing anything, so an unknown type
                    // number from the portal does not stop a group import.
                    default:
                        break;
                }
                // Reached only when every row of the chosen case was written or skipped without an
                // exception.
                result = true;
            }
            catch (Exception exc)
            {
                // Logs and rethrows, so a write failure reaches the caller as an exception rather
                // than as false. The empty-input check is the only false return.
                MyLogger.logger.Error("No se pudo importar la config de la nueva version del sistema | Error:", exc);
                throw exc;
            }
            return result;
        }

        /// <summary>
        /// Runs the synchronous Publicar on a thread-pool thread so its blocking HTTP calls do not
        /// hold the caller's thread. A fault from the task is logged and reported as false, so
        /// awaiting this method does not throw for failures raised inside Publicar.
        /// </summary>
        public async System.Threading.Tasks.Task<Boolean> PublicarAsync()
        {
            var result = false;
            try
            {
                result = await System.Threading.Tasks.Task.Run(() => { return Publicar(); });
            }
            catch (Exception exc)
            {
                MyLogger.logger.Error("No se pudo publicar la configuracion del Sistema", exc);
                return false;
            }
            return result;
        }

        #endregion

        //NUEVO 19/2/2021:
        public String Verificar(FuncionesComunes.EGruposConfigERP grupo, int sucurs)
        {
            // Asks the API's verificar/{CUIT_}/{branch}/{group} route and returns the response as
            // text through NNString. Unlike EsNecesarioPublicar, it does not swallow errors: every
            // failure is logged and thrown.
            String response;
            try
            {
                response = FuncionesComunes.NNString(FuncionesHTTP.HttpGet(UrlAPI + "verificar/" + EN.Empresa.CUIT_ + "/" + sucurs.ToString() + "/" + FuncionesComunes.NNInt32(grupo).ToString()));
            }
            catch (Exception exc)
            {
                // Matches the exact message "StatusCode: 404", so it depends on HttpGet formatting
                // its errors that way. The new exception keeps the message but not the original
                // exception as inner.
                if (exc.Message.Equals("StatusCode: 404"))
                {
                    MyLogger.logger.Error("Cuit inexistente. | e:" + exc.Message);
                    throw new Exception(exc.Message);
                }
                // Any other failure is logged with a different message and rethrown as the same
                // exception object.
                MyLogger.logger.Error("Empresa no se encuentra registrada en el gestor de configuraciones | e:" + exc.Message);
                throw exc;
            }
            return response;
        }

        //NUEVO 19/2/2021:
        public bool Publicar(FuncionesComunes.EGruposConfigERP grupo, int sucurs)
        {
            // Convenience overload that discards the error text. It returns false on failure,
            // because the full overload never throws from inside its try.
            var errores = "";
            return Publicar(grupo, sucurs, ref errores);
        }

        /// <summary>
        /// Publica un grupo de Configuraciones que se redirecciona a aplicacion Configuracion Web
        /// </summary>
        /// <param name="grupo">Grupo de configuraciones a publicar</param>
        /// <param name="sucurs">Numero de sucursal </param>
        /// <returns></returns>
        public bool Publicar(FuncionesComunes.EGruposConfigERP grupo, int sucurs, ref String errores)
        {
            // Publishes one group's envelope from ObtenerJsonGrupoConfig to {CUIT_}/{branch}. It
            // returns true only when the response's text is non-empty. Every failure inside the
            // try, including a null envelope or an HTTP error, is logged, copied into errores with
            // the group number, and reported as false.
            bool result = false;
            errores = "";
            try
            {
                // The envelope is built from local data through the group overload of
                // ConsultarConfigSistema, so a group missing from the cached type list fails here
                // before any request is sent.
                var json = ObtenerJsonGrupoConfig(grupo);
                if (json == null)
                {
                    throw new Exception("No se pudo obtener el Json del Grupo Configuracion");
                }
                // ToString is called on the raw response, so a null response throws and the catch
                // turns it into false, the same as an empty response.
                result = !string.IsNullOrEmpty(FuncionesHTTP.HttpPost(UrlAPI + EN.Empresa.CUIT_ + "/" + sucurs.ToString(), json).ToString());
            }
            catch (Exception exc)
            {
                MyLogger.logger.Error("Publicar Config " + FuncionesComunes.NNInt32(grupo).ToString() + ";" + exc.Message);
                errores = "Publicar Config " + FuncionesComunes.NNInt32(grupo).ToString() + ";" + exc.Message;
            }
            return result;
        }

        //NUEVO 19/2/2021:
        public bool Actualizar(FuncionesComunes.EGruposConfigERP grupo, int sucurs)
        {
            // Convenience overload that discards the error text and returns only the boolean from
            // the full overload.
            var errores = "";
            return Actualizar(grupo, sucurs, ref errores);
        }

        public bool Actualizar(FuncionesComunes.EGruposConfigERP grupo, int sucurs, ref String errores)
        {
            // Follows the same shape as the group Publicar: it builds the group envelope first,
            // and any exception is caught, logged and copied into errores, so the method returns
            // false instead of throwing.
            bool result = false;
            errores = "";
            try
            {
                // A null envelope means the group produced no tables. It is raised as an exception
                // so that it goes through the same catch as every other failure.
                var json = ObtenerJsonGrupoConfig(grupo);
                JToken data = null;
                if (json == null)
                {
                    throw new Exception("No se pudo obtener el Json del Grupo Configuracion");
                }
                result = string.IsNullOrEmpty(data.ToString());
            }
            catch (Exception exc)
            {
                MyLogger.logger.Error("Actualizar Config " + FuncionesComunes.NNInt32(grupo).ToString() + ";" + exc.Message);
                errores = "Publicar Config " + FuncionesComunes.NNInt32(grupo).ToString() + ";" + exc.Message;
            }
            return result;
        }

        //NUEVO 19/2/2021:
        public bool ImportarConfigPortal(FuncionesComunes.EGruposConfigERP grupo, int sucurs)
        {
            // Convenience overload that discards the error text. Failures still reach the caller
            // as exceptions, because the full overload rethrows them.
            var errores = "";
            return ImportarConfigPortal(grupo, sucurs, ref errores);
        }

        /// <summary>
        /// Importa las configuraciones publicadas al Portal Web para el Gripo solicitado
        /// </summary>
        /// <param name="grupo">Tipo de config a importar</param>
        /// <param name="sucurs">Número de sucursal</param>
        /// <param name="errores">Referencia donde retorna los errores generados</param>
        /// <returns></returns>
        public bool ImportarConfigPortal(FuncionesComunes.EGruposConfigERP grupo, int sucurs, ref String errores)
        {
            // Imports a published group for an explicit branch as one unit. An empty or missing
            // array returns true before any transaction call. Otherwise every element is passed to
            // Importar between InicioTransaccion and FinTransaccion, and any failure calls
            // RollbackTransaccion, logs, and throws a wrapped exception, so this overload returns
            // only true.
            errores = "";
            bool result;
            try
            {
                var ja = ConsultarConfigPortal(grupo, sucurs);
                //Con dicho JSON puede obtener la cantidad de tipos en el grupo si count = 0 retorna true
                if (ja == null || ja.Count == 0) { return true; }
                //Obtengo cada tipo de config del json y se la mando a importar
                EN.DB.InicioTransaccion();
                // Each array element is cast to JObject. An element that is not a JSON object
                // throws InvalidCastException and triggers the rollback like any other failure.
                foreach (JObject value in ja)
                {
                    //obtiene numero de tipo
                    var tipo = (FuncionesComunes.ETiposConfigERP)FuncionesComunes.NNInt32(value["Tipo"]["TipoConfig"]);
                    // The Tipo.TipoConfig number is cast to the enum without checking that it is
                    // defined. An unknown number reaches Importar's default case and succeeds with
                    // no writes. Data may be a JSON string or an array; ToString yields the JSON
                    // text in both cases.
                    if (!Importar(tipo, value["Data"].ToString(), ref errores))
                    {
                        // Importar returns false only for empty Data. That is turned into an
                        // exception here so that the whole group is rolled back instead of partly
                        // applied.
                        throw new Exception(errores);
                    }
                }
                // result is set before FinTransaccion. If that call throws, the catch still rolls
                // back and throws, so true is never returned for a transaction that did not
                // finish.
                result = true;
                EN.DB.FinTransaccion();
            }
            catch (Exception exc)
            {
                EN.DB.RollbackTransaccion();
                MyLogger.logger.Error("ImportarConfigPortal | ", exc);
                throw new Exception("ImportarConfigPortal", exc);
            }
            return result;
        }

        /// <summary>
        /// Reports an import outcome to informar/{CUIT_}/{branch}/{group} with a body holding the
        /// result flag and error text, which defaults to empty. The response is passed through
        /// NNBoolean and then discarded, so only an exception counts as failure; it is logged and
        /// wrapped.
        /// </summary>
        public void Informar(FuncionesComunes.EGruposConfigERP grupo, int sucursal, bool resultado, String errores = "")
        {
            var url = UrlAPI + "informar/" + EN.Empresa.CUIT_ + "/" + sucursal.ToString() + "/" + FuncionesComunes.NNInt32(grupo).ToString();
            var datos = new
            {
                resultado = resultado,
                errores = errores
            };
            try
            {
                FuncionesComunes.NNBoolean(FuncionesHTTP.HttpPost(url, datos));
            }
            catch (Exception exc)
            {
                MyLogger.logger.Error("Informar | ", exc);
                throw new Exception("Informar | ", exc);
            }
        }

        /// <summary>
        /// Hashes the same group envelope that the group Publicar sends, so local and published
        /// configuration can be compared by digest. Unchanged data serializes to the same text,
        /// because anonymous-type properties serialize in declaration order. Any failure is logged
        /// and gives an empty string rather than an exception.
        /// </summary>
        public string GenerarMD5(FuncionesComunes.EGruposConfigERP grupo)
        {
            var result = "";
            try
            {
                // A null envelope serializes to the text "null", so a group with no tables still
                // produces a hash, that of "null".
                var jsonConfig = JsonConvert.SerializeObject(ObtenerJsonGrupoConfig(grupo));                
                using (var md5Hash = System.Security.Cryptography.MD5.Create())
                {
                    // The MD5 instance is created and disposed around the single GetMd5HashNew
                    // call, and the hex or other text format of the digest is decided by that
                    // helper.
                    result = FuncionesComunes.GetMd5HashNew(md5Hash, jsonConfig);
                }

            }
            catch (Exception e)
            {
                MyLogger.logger.Error("Obtener MD5 | ", e);
            }            
            return result;
        }

        #region Privates

        /// <summary>
        /// Fetches the full gruposconfig table with every column the API returns. Its only caller
        /// is the DtTiposConfig getter, which caches the result. Failures are logged and wrapped,
        /// so the getter leaves its cache empty and retries on the next read.
        /// </summary>
        private DataTable ConsultarTiposConfigPortal()
        {
            try
            {
                return FuncionesHTTP.JsonToDataTable(
                                    FuncionesHTTP.HttpGet(
                                        UrlAPI + "gruposconfig"
                                    ));
            }
            catch (Exception exc)
            {
                MyLogger.logger.Error("Error al Obtener los Tipos de Configuracion", exc);
                throw new Exception("Error al Obtener los Tipos de Configuracion", exc);
            }
        }

        /// <summary>
        /// Builds the group envelope { Numero, Grupo, Tipos } used by the group Publicar,
        /// Actualizar and GenerarMD5. Each item in Tipos holds a number, a text and a table as JSON
        /// text. The result is null when the group produces no tables, and any failure is logged
        /// and wrapped with the group number.
        /// </summary>
        private object ObtenerJsonGrupoConfig(FuncionesComunes.EGruposConfigERP grupo)
        {
            object result = null;
            var jasonWrapper = new List<object>();
            try
            {
                DataSet ds = ConsultarConfigSistema(grupo);
                // Replaces the DataSet name taken from the API's Grupo column with the enum
                // member's name. Only the local DataSet is affected; the envelope below sets Grupo
                // from the enum separately.
                ds.DataSetName = grupo.ToString();
                if (ds != null && ds.Tables.Count > 0)
                {
                    foreach (DataTable table in ds.Tables)
                    {
                        //Numero-tipo
                        int tipoInt = FuncionesComunes.NNInt32(table.TableName.Split('-')[0]);
                        //Tipo
                        String tipo = FuncionesComunes.NNString(table.TableName.Split('-')[1]);

                        // Data is the text of DataTableToJson's result, so the envelope carries
                        // each table as a JSON string. ImportarConfigPortal reads the same Data
                        // field back as text and passes it to Importar.
                        jasonWrapper.Add(new
                        {
                            Numero = tipoInt,
                            Tipo = tipo,
                            Data = FuncionesHTTP.DataTableToJson(table).ToString()
                        });
                    }
                    // Numero is the group enum's integer and Grupo its member name, regardless of
                    // the name the API gave the group.
                    result = new
                    {
                        Numero = FuncionesComunes.NNInt32(grupo),
                        Grupo = grupo.ToString(),
                        Tipos = jasonWrapper
                    };
                }
            }
            catch (Exception exc)
            {
                // Logs and rethrows with the group number, keeping the cause as InnerException.
                // The group Publicar and Actualizar catch this and report false, while GenerarMD5
                // catches it and returns an empty string.
                MyLogger.logger.Error("Error al Obtener las Configs para el Grupo " + FuncionesComunes.NNInt32(grupo).ToString(), exc);
                throw new Exception("Error al Obtener las Configs para el Grupo " + FuncionesComunes.NNInt32(grupo).ToString(), exc);
            }
            return result;
        }
        #endregion
    }
}
