/*
 * Maps one database table onto an abstract DataTable whose subclasses describe the columns in
 * SetTable and copy a row into their own properties in SetProperty. Every statement builder and
 * command reads and writes only Rows[0], so a row must exist before any of them runs. The Get*
 * methods return SQL text with literal values, while Agregar, Modificar, ModificarAgregar and
 * Eliminar build parameterized statements on EN.DB and run them. Column extended properties drive
 * key generation (GEN_ID), self-references (FK_ plus the table name) and joins to related tables.
 * Consultar and Validar read rows back into a caller's table or into the dt field.
 */
using Comunes;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace SylaVel
{
    public abstract class Tabla : DataTable
    {
	    /// <summary>Salto de línea y tabulación que los comprobantes ponen en los textos (como vbCrLf/vbTab).</summary>
	    public const string VBCRLF = "\r\n";
	    public const string TAB = "\t";

	    /// <summary>
	    /// Runs at the start of every builder and command, before Columns and PrimaryKey are read.
	    /// </summary>
	    public abstract void SetTable();

        /// <summary>
        /// Called with Rows[0] after a key is generated, and in Validar with the row just loaded.
        /// </summary>
        public abstract void SetProperty(DataRow r);

        /// <summary>
        /// Scratch buffers shared by the statement builders. Each builder resets them before use.
        /// </summary>
        string str, val;
        bool ret;
        /// <summary>
        /// New key taken from the GEN_ID generator during the current insert. It stays 0 when the
        /// key came from Proximo or was already set.
        /// </summary>
        int pk;

        /// <summary>
        /// Environment that gives database access through EN.DB and writes logs through GrabarLog.
        /// </summary>
        public Entorno EN;
        /// <summary>
        /// Internal, so only types in this assembly can create a table.
        /// </summary>
        internal Tabla(Entorno ENr)
        {
            EN = ENr;
        }

        /// <summary>
        /// Target of Consultar when it gets no table, and the table Validar reads its match from.
        /// Each such call replaces it with a new DataTable.
        /// </summary>
        public DataTable dt;
        
        /// <summary>
        /// When true, the write commands run inside a transaction even when no LOGS object is
        /// passed.
        /// </summary>
        public bool ConLogs;

        /// <summary>
        /// Per-column SQL text that ObtenerValor uses in place of the formatted value. Only the
        /// literal builders use it. It must not be null, because ObtenerValor reads Count.
        /// </summary>
        public Dictionary<string, string> FuncSQLImportacion;

        #region Consultas
        /// <summary>
        /// Builds a SELECT of every column. With ConFK it adds up to three string columns from each
        /// related table and joins that table in.
        /// </summary>
        public string GetSelect(bool ConFK = false)
        {
            string csJoins = "";
            string csSelect = "SELECT";

            foreach (DataColumn c in this.Columns)
            {
                csSelect += " " + c.ColumnName + ", ";
                if (ConFK == true && c.ExtendedProperties.Count > 0)
                {
                    //  Si tenemos extendedProperties las mostramos
                    foreach (string sKey in c.ExtendedProperties.Keys)
                    {
                        string aux = sKey;
                        // aux, passed by ref, is then given to Sistema.GetTabla, and a null result
                        // means no join for this key.
                        if (FuncionesComunes.ExtractValor(ref aux, "-") == "FK")
                        {
                            Tabla t = Sistema.GetTabla(aux, EN);
                            if (t != null)
                            {
                                int iC = 0;
                                foreach (DataColumn tc in t.Columns)
                                {
                                    // Only string columns of the related table are shown, and its
                                    // first key column is skipped, so the related table needs a
                                    // primary key.
                                    if (tc.DataType.ToString() == "System.String" && tc.ColumnName != t.PrimaryKey[0].ColumnName)
                                    {
                                        // Example: column CLIENTE whose related table has NOMBRE
                                        // adds "FKCLIENTE.NOMBRE AS CLIENTE__NOMBRE". The alias is
                                        // FK plus the local column name, which keeps two joins to
                                        // the same table apart.
                                        csSelect += "FK" + c.ColumnName + "." + tc.ColumnName + " AS " + c.ColumnName + "__" + tc.ColumnName + ", ";
                                        // The join is added only with the first shown column, so
                                        // one table is joined once per local column. The ON
                                        // condition compares the local column with the related
                                        // column named in the property's value.
                                        if (iC == 0)
                                        {
                                            csJoins += " INNER JOIN " + t.TableName + " FK" + c.ColumnName + " ON " + c.ColumnName + "=FK" + c.ColumnName + "." + c.ExtendedProperties[sKey].ToString() + " ";
                                        }
                                        iC++;
                                        // After the third shown column the loop stops.
                                        if (iC > 2) break;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Cuts the trailing ", " left by the last column or FK expression.
            csSelect = FuncionesComunes.Left(csSelect, FuncionesComunes.Len(csSelect) - 2);

            csSelect += " FROM " + TableName;
            // Joins come after FROM, and a WHERE added by Consultar follows them.
            csSelect += " " + csJoins;

            return csSelect;
        }

        /// <summary>
        /// Builds an INSERT with literal values for Rows[0], limited to Columnas when given. It may
        /// write a new key into the row first.
        /// </summary>
        public string GetInsert(string[] Columnas = null)
        {
            SetTable();
            str = "";
            val = "";
            str = "INSERT INTO " + TableName + "(";
            pk = 0;
            foreach (DataColumn c in Columns)
            {
                if (Columnas == null || Columnas.Contains(c.ColumnName))
                {
                    // Empty strings, default dates and zero times count only when the column
                    // allows nulls. Otherwise the column is left out of the statement.
                    if (TieneValor(c))
                    {
                        // PrimaryKey[0] requires at least one key column.
                        if (c == PrimaryKey[0])
                        {
                            if (c.DataType == Type.GetType("System.Int32") || c.DataType == Type.GetType("System.Int64"))
                            {
                                // A zero integer key means the row is new. Without a GEN_ID
                                // property the key comes from EN.DB.Proximo, and pk stays 0.
                                if (FuncionesComunes.NNInt32(Rows[0][c.ColumnName]) == 0)
                                {
                                    if (c.ExtendedProperties.ContainsKey("GEN_ID"))
                                    {
                                        pk = EN.DB.Gen_ID(c.ExtendedProperties["GEN_ID"].ToString(), 1);
                                        Rows[0][c.ColumnName] = pk;
                                    }
                                    else
                                    {
                                        Rows[0][c.ColumnName] = EN.DB.Proximo(TableName, c.ColumnName);
                                    }
                                    // Copies the generated key back into the subclass properties.
                                    SetProperty(Rows[0]);
                                }
                            }
                        }
                        //  Tema FK
                        if (pk != 0 && c.ExtendedProperties.ContainsKey("FK_" + TableName) && FuncionesComunes.NNInt32(Valor(c)) == 0)
                        {
                            Rows[0][c.ColumnName] = pk;
                        }
                        str += c.ColumnName + ", ";
                        // Values go through ObtenerValor, so a FuncSQLImportacion entry replaces
                        // the formatted value.
                        val += ObtenerValor(Rows[0][c.ColumnName], c) + ", ";
                    }
                }
            }
            str = FuncionesComunes.Left(str, FuncionesComunes.Len(str) - 2);
            val = FuncionesComunes.Left(val, FuncionesComunes.Len(val) - 2);
            str = str + ") VALUES (" + val + ")";
            return str;
        }

        /// <summary>
        /// Builds an UPDATE with literal values for Rows[0]. Without sWhere, it matches every
        /// primary key column.
        /// </summary>
        public string GetUpdate(string sWhere = "", string[] Columnas = null)
        {
            SetTable();
            str = "";
            str = "UPDATE " + TableName + " SET ";
            EN.DB.ClearAllParameters();
            foreach (DataColumn c in Columns)
            {
                if (Columnas == null || Columnas.Contains(c.ColumnName))
                {
                    if (TieneValor(c))
                    {
                        string sValor = ObtenerValor(Rows[0][c.ColumnName], c);
                        string sTexto = FuncionesComunes.NNString(Rows[0][c.ColumnName]);
                        // Strings longer than a set MaxLength are cut. With MaxLength 10,
                        // "ABCDEFGHIJKL" is written as "ABCDEFGHIJ".
                        if (c.MaxLength != -1 && c.MaxLength != 0 && c.DataType == Type.GetType("System.String") && sTexto.Length > c.MaxLength)
                        {
                            sValor = ObtenerValor(sTexto.Substring(0, c.MaxLength), c);
                        }
                        str += c.ColumnName + "=" + sValor + ", ";
                    }
                }
            }
            str = FuncionesComunes.Left(str, FuncionesComunes.Len(str) - 2);
            if (string.IsNullOrEmpty(sWhere))
            {
                foreach (DataColumn c in PrimaryKey)
                {
                    sWhere += c.ColumnName + "=" + ObtenerValor(Rows[0][c.ColumnName], c) + " AND ";
                }
                // Removes the last four characters, " AND" plus its space. "ID=5 AND " becomes
                // "ID=5 ".
                sWhere = FuncionesComunes.Left(sWhere, FuncionesComunes.Len(sWhere) - 4);
            }
            str += " WHERE " + sWhere;
            return str;
        }

        /// <summary>
        /// Builds a DELETE. Without sWhere, it matches the primary key through parameters placed on
        /// EN.DB, so the text must run through EN.DB before its parameters are cleared.
        /// </summary>
        public string GetDelete(string sWhere = "")
        {
            SetTable();
            str = "";
            str = "DELETE FROM " + TableName;
            if (string.IsNullOrEmpty(sWhere))
            {
                // Parameters are cleared only when the key condition is built here. A caller's
                // sWhere keeps whatever parameters EN.DB already holds.
                EN.DB.ClearAllParameters();
                foreach (DataColumn c in PrimaryKey)
                {
                    sWhere += c.ColumnName + "=@" + c.ColumnName + " AND ";
                    EN.DB.AddParameter("@" + c.ColumnName, Rows[0][c.ColumnName]);
                }
                sWhere = FuncionesComunes.Left(sWhere, FuncionesComunes.Len(sWhere) - 4);
            }
            str += " WHERE " + sWhere;
            return str;
        }

        /// <summary>
        /// Builds an INSERT OR REPLACE with literal values that matches rows on the primary key
        /// columns. Unlike GetInsert, it never generates a key.
        /// </summary>
        public string GetUpdateInsert(string[] Columnas = null)
        {
            SetTable();
            str = "";
            val = "";
            string rowid = "";
            str = "INSERT OR REPLACE INTO " + TableName + "(";
            pk = 0;
            foreach (DataColumn c in PrimaryKey)
            {
                rowid += c.ColumnName + ", ";
            }
            foreach (DataColumn c in Columns)
            {
                if (Columnas == null || Columnas.Contains(c.ColumnName))
                {
                    if (TieneValor(c))
                    {
                        str += c.ColumnName + ", ";
                        val += ObtenerValor(Rows[0][c.ColumnName], c) + ", ";
                    }
                }
            }
            str = FuncionesComunes.Left(str, FuncionesComunes.Len(str) - 2);
            val = FuncionesComunes.Left(val, FuncionesComunes.Len(val) - 2);
            rowid = FuncionesComunes.Left(rowid, FuncionesComunes.Len(rowid) - 2);
            str = str + ") VALUES (" + val + ")";
            str = str + " MATCHING (" + rowid + ")";
            return str;
        }

        /// <summary>
        /// Reads all rows into the dt field. The local dt is null, so the main overload creates the
        /// target.
        /// </summary>
        public void Consultar()
        {
            DataTable dt = null;
            string strError = "";
            bool bol = false;
            this.Consultar(dt, "", false, ref strError, bol, "");
        }

        public void Consultar(DataTable dtr)
        {
            string strError = "";
            bool bool1 = false;
            Consultar(dtr, "", false, ref strError, bool1, "");
        }

        public void Consultar(DataTable dtr, string sWhere)
        {
            string strError = "";
            bool bool1 = false;
            Consultar(dtr, sWhere, false, ref strError, bool1, "");
        }

        /// <summary>
        /// Runs GetSelect with an optional WHERE and ORDER BY. NoParar and strErr go to EN.DB.Query
        /// unchanged.
        /// </summary>
        public void Consultar(DataTable dtr, string sWhere, bool NoParar, ref string strErr, bool ConForaneas, string sOrderBy)
        {
            string sSQL = GetSelect(ConForaneas);
            if (!string.IsNullOrEmpty(sWhere))
                sSQL += " WHERE " + sWhere;
            if (!string.IsNullOrEmpty(sOrderBy))
                sSQL += " ORDER BY " + sOrderBy;
            // With no target table, a new DataTable is created in the dt field. Either way, the
            // result table takes this table's name.
            if (dtr == null)
            {
                dt = new DataTable();
                EN.DB.Query(sSQL, dt, NoParar, ref strErr);
                dt.TableName = this.TableName;
            }
            else
            {
                EN.DB.Query(sSQL, dtr, NoParar, ref strErr);
                dtr.TableName = this.TableName;
            }
        }

        /// <summary>
        /// Counts rows whose primary key matches values read from properties named after each key
        /// column plus "__". A subclass must expose such a property for every key column.
        /// </summary>
        public bool YaExiste()
        {
            string sWhere = "";
            foreach (DataColumn c in this.PrimaryKey)
            {
                sWhere += c.ColumnName + "=@" + c.ColumnName + " AND ";
                // Values come from the properties, not from Rows[0], so they may differ from the
                // row.
                EN.DB.AddParameter("@" + c.ColumnName, FuncionesComunes.CallByName(this, c.ColumnName + "__", FuncionesComunes.CallType.Get));
            }
            // Mid from position 1 keeps everything but the trailing " AND" and its space, like
            // Left elsewhere.
            sWhere = FuncionesComunes.Mid(sWhere, 1, FuncionesComunes.Len(sWhere) - 4);
            return EN.DB.GetNumber("SELECT COUNT(*) FROM " + this.TableName + " WHERE " + sWhere) > 0;
        }

        /// <summary>
        /// Returns EN.DB.Proximo for the first Int32 or Int64 key column, or 0 when no key column
        /// is an integer.
        /// </summary>
        public int GetProximo()
        {
            string key = "";

            foreach (DataColumn c in this.PrimaryKey)
            {
                if (c.DataType == Type.GetType("System.Int32") || c.DataType == Type.GetType("System.Int64"))
                {
                    key = c.ColumnName;
                    break;
                }
            }
            if (string.IsNullOrEmpty(key))
            {
                return 0;
            }
            return EN.DB.Proximo(this.TableName, key);
        }

        /// <summary>
        /// Decides whether column c enters a statement. Non-empty values always do, and an empty
        /// string, default DateTime or zero TimeSpan does only when the column allows nulls.
        /// </summary>
        public bool TieneValor(DataColumn c)
        {
            if (c.DataType == Type.GetType("System.String") && string.IsNullOrEmpty(FuncionesComunes.NNString(Rows[0][c.ColumnName])))
            {
                return c.AllowDBNull;
            }
            if (c.DataType == Type.GetType("System.DateTime"))
            {
                if (FuncionesComunes.NNDateTime(Rows[0][c.ColumnName]) == default(DateTime))
                {
                    return c.AllowDBNull;
                }
            }
            if (c.DataType == Type.GetType("System.TimeSpan"))
            {
                if (FuncionesComunes.NNTimeSpan(Rows[0][c.ColumnName]) == default(TimeSpan))
                {
                    return c.AllowDBNull;
                }
            }
            return true;
        }

        /// <summary>
        /// Gives the value to send for c: DBNull for the empty cases TieneValor recognizes,
        /// otherwise the raw Rows[0] value. With TieneValor, a nullable empty date is sent as NULL,
        /// and a non-nullable one is left out.
        /// </summary>
        public object Valor(DataColumn c)
        {
            if (c.DataType == Type.GetType("System.String") && string.IsNullOrEmpty(FuncionesComunes.NNString(Rows[0][c.ColumnName])))
            {
                return DBNull.Value;
            }
            if (c.DataType == Type.GetType("System.DateTime"))
            {
                if (FuncionesComunes.NNDateTime(Rows[0][c.ColumnName]) == default(DateTime))
                {
                    return DBNull.Value;
                }
            }
            if (c.DataType == Type.GetType("System.TimeSpan"))
            {
                if (FuncionesComunes.NNTimeSpan(Rows[0][c.ColumnName]) == default(TimeSpan))
                {
                    return DBNull.Value;
                }
            }
            return Rows[0][c.ColumnName];
        }

        /// <summary>
        /// Loads the row whose primary key matches Rows[0]. Only an exact single match is copied
        /// into the properties through SetProperty and returns true.
        /// </summary>
        public bool Validar()
        {
            SetTable();
            string sWhere = "";
            foreach (DataColumn c in PrimaryKey)
            {
                // The leading space in each condition keeps the " AND" trim working with Mid, as
                // in YaExiste.
                sWhere += " " + c.ColumnName + "=@" + c.ColumnName + " AND ";
                EN.DB.AddParameter("@" + c.ColumnName, Rows[0][c.ColumnName]);
            }
            sWhere = FuncionesComunes.Mid(sWhere, 1, FuncionesComunes.Len(sWhere) - 4);
            // dt may be null here, in which case Consultar creates it before dt.Rows is read.
            Consultar(dt, sWhere);
            if (dt.Rows.Count == 1)
            {
                SetProperty(dt.Rows[0]);
                return true;
            }
            return false;
        }
        #endregion

        #region COMANDOS
        public bool Agregar(bool NoParar, ref string strErr)
        {
            return Agregar(NoParar, ref strErr, null);
        }

        public bool Agregar(bool NoParar)
        {
            string strErr = "";
            return Agregar(NoParar, ref strErr, null);
        }

        public bool Agregar()
        {
            string strErr = "";
            return Agregar(false, ref strErr);
        }

        /// <summary>
        /// Inserts Rows[0] with one parameter per column that passes TieneValor, generating a key
        /// first when needed. Returns false and sets strErr on failure.
        /// </summary>
        public bool Agregar(bool NoParar, ref string strErr, LOGS log)
        {
            string strValors = "";
            try
            {
                EN.DB.ClearAllParameters();
                SetTable();
                string strC = "INSERT INTO " + TableName + "(";
                //Si no tiene fila con el indice unico contruye una y carga el indice
                int pk = 0;
                foreach (DataColumn c in Columns)
                {
                    if (TieneValor(c))
                    {
                        strC += c.ColumnName + ", ";
                        // Parameter names match column names, so every column listed gets an @
                        // parameter added below.
                        strValors += "@" + c.ColumnName + ", ";

                        if (c == PrimaryKey[0])
                        {
                            if (c.DataType == Type.GetType("System.Int32") || c.DataType == Type.GetType("System.Int64"))
                            {
                                if (FuncionesComunes.NNInt32(Rows[0][c.ColumnName]) == 0)
                                {
                                    if (c.ExtendedProperties.ContainsKey("GEN_ID"))
                                    {
                                        pk = this.EN.DB.Gen_ID(c.ExtendedProperties["GEN_ID"].ToString(), 1);
                                        Rows[0][c.ColumnName] = pk;
                                    }
                                    else
                                    {
                                        Rows[0][c.ColumnName] = EN.DB.Proximo(TableName, c.ColumnName);
                                    }
                                    SetProperty(Rows[0]);
                                }
                            }
                        }
                        //  Tema FK
                        if (pk != 0 && c.ExtendedProperties.ContainsKey("FK_" + TableName) && FuncionesComunes.NNInt32(Valor(c)) == 0)
                        {
                            Rows[0][c.ColumnName] = pk;
                        }

                        // Added after the key and FK fill-in, so the parameters carry the
                        // generated values.
                        EN.DB.AddParameter("@" + c.ColumnName, Valor(c));
                    }
                }
                strC = FuncionesComunes.Left(strC, FuncionesComunes.Len(strC) - 2) + ") VALUES (";
                strValors = FuncionesComunes.Left(strValors, FuncionesComunes.Len(strValors) - 2) + ")";
                // RETURNING ID assumes the table has an ID column.
                strC += strValors + " RETURNING ID";

                // A transaction opens only with ConLogs or a log, so the log entry and the insert
                // commit or roll back together.
                if (ConLogs || log != null)
                {
                    EN.DB.InicioTransaccion();
                }

                if (!EN.DB.Execute(strC, true, ref strErr))
                {
                    throw new Exception(strErr);
                }

                if (log != null)
                {
                    this.EN.GrabarLog(log.CASOUS_, log.OBSERV_, log.PKNUME_, log.PKTEXT_);
                }

                if (ConLogs || log != null)
                {
                    EN.DB.FinTransaccion();
                }

                return true;
            }
            catch (Exception ex)
            {
                // Exceptions whose Source is "COD_USR" pass straight to the caller, without
                // rollback, log file or strErr.
                if (ex.Source == "COD_USR")
                {
                    throw ex;
                }
                if (ConLogs || log != null)
                {
                    EN.DB.RollbackTransaccion();
                }
                FuncionesComunes.WriteLog(ex, "Agregar " + TableName);
                if (string.IsNullOrEmpty(strErr))
                {
                    // The stack text fills strErr only when Execute has not set a message already.
                    strErr = FuncionesComunes.ObtenerStackExcepcion(ex);
                }
                return false;
            }
        }

        public bool Modificar(string sWhere, ref string strErr)
        {
            return Modificar(sWhere, ref strErr, null);
        }

        public bool Modificar(string sWhere)
        {
            string strErr = "";
            return Modificar(sWhere, ref strErr);
        }

        public bool Modificar()
        {
            string strErr = "";
            return Modificar("", ref strErr);
        }

        /// <summary>
        /// Updates with parameters from every column that passes TieneValor. Without sWhere, it
        /// matches the primary key.
        /// </summary>
        public bool Modificar(string sWhere, ref string strErr, LOGS log)
        {
            try
            {
                SetTable();
                string strU = "UPDATE " + TableName + " SET ";
                EN.DB.ClearAllParameters();
                foreach (DataColumn c in Columns)
                {
                    if (TieneValor(c))
                    {
                        strU += c.ColumnName + "=@" + c.ColumnName + ", ";
                        EN.DB.AddParameter("@" + c.ColumnName, Valor(c));
                    }
                }
                strU = FuncionesComunes.Left(strU, FuncionesComunes.Len(strU) - 2);
                if (string.IsNullOrEmpty(sWhere))
                {
                    foreach (DataColumn c in PrimaryKey)
                    {
                        // The key conditions reuse the @ parameters added in the SET loop. A key
                        // column left out by TieneValor would have no parameter.
                        sWhere += c.ColumnName + "=@" + c.ColumnName + " AND ";
                    }
                    sWhere = FuncionesComunes.Left(sWhere, FuncionesComunes.Len(sWhere) - 4);
                }
                // A caller's sWhere can refer to the @ column parameters added above.
                strU += " WHERE " + sWhere;

                if (ConLogs || log != null)
                {
                    EN.DB.InicioTransaccion();
                }

                if (!EN.DB.Execute(strU, true, ref strErr))
                {
                    throw new Exception(strErr);
                }

                if (log != null)
                {
                    this.EN.GrabarLog(log.CASOUS_, log.OBSERV_, log.PKNUME_, log.PKTEXT_);
                }

                if (ConLogs || log != null)
                {
                    EN.DB.FinTransaccion();
                }

                return true;
            }
            catch (Exception ex)
            {
                if (ex.Source == "COD_USR")
                {
                    throw ex;
                }
                if (ConLogs || log != null)
                {
                    EN.DB.RollbackTransaccion();
                }
                FuncionesComunes.WriteLog(ex, "Modificar" + TableName);
                if (string.IsNullOrEmpty(strErr))
                {
                    // Unlike Agregar, strErr gets only the message, not the stack text.
                    strErr = ex.Message;
                }
                return false;
            }
        }

        public bool ModificarAgregar(bool NoParar, ref string strErr)
        {
            return ModificarAgregar(NoParar, ref strErr, null);
        }

        public bool ModificarAgregar(bool NoParar)
        {
            string strErr = "";
            return ModificarAgregar(NoParar, ref strErr, null);
        }

        public bool ModificarAgregar()
        {
            string strErr = "";
            return ModificarAgregar(false, ref strErr);
        }


        /// <summary>
        /// Inserts or replaces Rows[0], matched on the primary key columns, with the same key
        /// generation and FK fill-in as Agregar. The transaction and error rules are the same too.
        /// </summary>
        public bool ModificarAgregar(bool NoParar, ref string strErr, LOGS log)
        {
            str = "";
            val = "";
            ret = false;
            string rowid = "";
            try
            {
                EN.DB.ClearAllParameters();
                SetTable();
                str = "INSERT OR REPLACE INTO " + TableName + "(";
                //Si no tiene fila con el indice unico contruye una y carga el indice
                pk = 0;
                // rowid lists every key column for MATCHING, whether or not TieneValor keeps it
                // among the values.
                foreach (DataColumn c in PrimaryKey)
                {
                    rowid += c.ColumnName + ", ";
                }
                foreach (DataColumn c in Columns)
                {
                    if (TieneValor(c))
                    {
                        str += c.ColumnName + ", ";
                        val += "@" + c.ColumnName + ", ";

                        if (c == PrimaryKey[0])
                        {
                            if (c.DataType == Type.GetType("System.Int32") || c.DataType == Type.GetType("System.Int64"))
                            {
                                if (FuncionesComunes.NNInt32(Rows[0][c.ColumnName]) == 0)
                                {
                                    if (c.ExtendedProperties.ContainsKey("GEN_ID"))
                                    {
                                        pk = EN.DB.Gen_ID(c.ExtendedProperties["GEN_ID"].ToString(), 1);
                                        Rows[0][c.ColumnName] = pk;
                                    }
                                    else
                                    {
                                        Rows[0][c.ColumnName] = EN.DB.Proximo(TableName, c.ColumnName);
                                    }
                                }
                                // Here SetProperty runs whenever the first key column is an
                                // integer, even when no key was generated.
                                SetProperty(Rows[0]);
                            }
                        }
                        //  Tema FK
                        if (pk != 0 && c.ExtendedProperties.ContainsKey("FK_" + TableName) && FuncionesComunes.NNInt32(Valor(c)) == 0)
                        {
                            Rows[0][c.ColumnName] = pk;
                        }
                        EN.DB.AddParameter("@" + c.ColumnName, Valor(c));
                    }
                }
                str = FuncionesComunes.Left(str, FuncionesComunes.Len(str) - 2);
                val = FuncionesComunes.Left(val, FuncionesComunes.Len(val) - 2);
                rowid = FuncionesComunes.Left(rowid, FuncionesComunes.Len(rowid) - 2);
                str = str + ") VALUES (" + val + ")";
                // Example: key ID gives "... VALUES (@ID, @NOMBRE) MATCHING (ID) RETURNING ID".
                str = str + " MATCHING (" + rowid + ") RETURNING ID";

                if (ConLogs || log != null)
                {
                    EN.DB.InicioTransaccion();
                }

                if (!EN.DB.Execute(str, true, ref strErr))
                {
                    throw new Exception(strErr);
                }

                if (log != null)
                {
                    this.EN.GrabarLog(log.CASOUS_, log.OBSERV_, log.PKNUME_, log.PKTEXT_);
                }

                if (ConLogs || log != null)
                {
                    EN.DB.FinTransaccion();
                }

                return true;
            }
            catch (Exception ex)
            {
                if (ex.Source == "COD_USR")
                {
                    throw ex;
                }
                if (ConLogs || log != null)
                {
                    EN.DB.RollbackTransaccion();
                }
                FuncionesComunes.WriteLog(ex, "ModificarAgregar" + TableName);
                if (string.IsNullOrEmpty(strErr))
                {
                    strErr = ex.Message;
                }
                return false;
            }
        }

        public bool Eliminar(string sWhere, bool NoParar, ref string strErr)
        {
            return Eliminar(sWhere, NoParar, ref strErr, null);
        }

        public bool Eliminar(string sWhere, bool NoParar)
        {
            string strErr = "";
            return Eliminar(sWhere, NoParar, ref strErr);
        }

        public bool Eliminar(string sWhere)
        {
            string strErr = "";
            return Eliminar(sWhere, false, ref strErr);
        }

        public bool Eliminar()
        {
            string strErr = "";
            return Eliminar("", false, ref strErr);
        }

        /// <summary>
        /// Deletes rows matching sWhere, or Rows[0]'s primary key when sWhere is empty.
        /// Transaction, logging and error handling follow Agregar.
        /// </summary>
        public bool Eliminar(string sWhere, bool NoParar, ref string strErr, LOGS log)
        {
            try
            {
                SetTable();
                string sel = "DELETE FROM " + TableName;
                if (string.IsNullOrEmpty(sWhere))
                {
                    // With a caller's sWhere the parameters are kept, so they can be added before
                    // the call.
                    EN.DB.ClearAllParameters();
                    foreach (DataColumn c in PrimaryKey)
                    {
                        sWhere += c.ColumnName + "=@" + c.ColumnName + " AND ";
                        EN.DB.AddParameter("@" + c.ColumnName, Rows[0][c.ColumnName]);
                    }
                    sWhere = FuncionesComunes.Left(sWhere, FuncionesComunes.Len(sWhere) - 4);
                }
                sel += " WHERE " + sWhere;

                if (ConLogs || log != null)
                {
                    EN.DB.InicioTransaccion();
                }

                if (!EN.DB.Execute(sel, true, ref strErr))
                {
                    throw new Exception(strErr);
                }

                if (log != null)
                {
                    this.EN.GrabarLog(log.CASOUS_, log.OBSERV_, log.PKNUME_, log.PKTEXT_);
                }

                if (ConLogs || log != null)
                {
                    EN.DB.FinTransaccion();
                }

                return true;
            }
            catch (Exception ex)
            {
                if (ex.Source == "COD_USR")
                {
                    throw ex;
                }
                if (ConLogs || log != null)
                {
                    EN.DB.RollbackTransaccion();
                }
                FuncionesComunes.WriteLog(ex, "Eliminar" + TableName);
                if (string.IsNullOrEmpty(strErr))
                {
                    strErr = ex.Message;
                }
                return false;
            }
        }
        #endregion

        #region Import - Export

        /// <summary>
        /// Returns an empty copy of the column names, types and MaxLength, without rows, keys or
        /// extended properties.
        /// </summary>
        public DataTable ObtenerEstructura()
        {
            DataTable dtAux;
            dtAux = new DataTable
            {
                TableName = TableName 
            };
            foreach (DataColumn c in Columns)
            {
                dtAux.Columns.Add(c.ColumnName, c.DataType);
                dtAux.Columns[c.ColumnName].MaxLength = c.MaxLength;
            }
            return dtAux;
        }

        /// <summary>
        /// Maps each table named in an extended property key containing "FK" to the related field
        /// named in that property's value. With the key "FK_CLIENTES" and the value "ID", it maps
        /// "CLIENTES" to "ID".
        /// </summary>
        public Dictionary<string, string> ObtenerRelacionesFK()
        {
            Dictionary<string, string> d = new Dictionary<string, string>();
            foreach (DataColumn c in Columns)
            {
                foreach (string str in Columns[c.ColumnName].ExtendedProperties.Keys)
                {
                    if (str.Contains("FK"))
                    {
                        string table = str.ToString().Replace("FK_", "");
                        string field = FuncionesComunes.NNString(Columns[c.ColumnName].ExtendedProperties[str]);

                        // A second key that names the same table replaces the earlier field.
                        d[table] = field;
                    }
                }
            }
            return d;
        }

        /// <summary>
        /// Returns the first FK relation of the named column, or a default pair with null key and
        /// value when the column or a relation is missing.
        /// </summary>
        public KeyValuePair<string, string> ObtenerRelacionesFK(string nomCampo)
        {
            if (Columns.Contains(nomCampo))
            {
                foreach (string str in Columns[nomCampo].ExtendedProperties.Keys)
                {
                    if (str.Contains("FK"))
                    {
                        string table = str.ToString().Replace("FK_", "");
                        string field = FuncionesComunes.NNString(Columns[nomCampo].ExtendedProperties[str]);
                        return new KeyValuePair<string, string>(table, field);
                    }
                }
            }
            return new KeyValuePair<string, string>();
        }
        #endregion

        #region GetValor
        /// <summary>
        /// Returns the SQL text for one value in the literal builders. A FuncSQLImportacion entry
        /// wins over SQLValor formatting.
        /// </summary>
        private string ObtenerValor(object valor, DataColumn column)
        {
            if (FuncSQLImportacion.Count > 0 && FuncSQLImportacion.ContainsKey(column.ColumnName))
            {
                // "COMILLAS" is removed, then the last character is dropped, so "CURRENT_DATE;"
                // becomes "CURRENT_DATE". An entry left empty after the replace makes Remove
                // throw.
                var val = FuncSQLImportacion[column.ColumnName].Replace("COMILLAS", "");
                return val.Remove(val.Length - 1);
            }
            else
            {
                return FuncionesComunes.SQLValor(valor, column.DataType);
            }
        }
        #endregion
    }
}
