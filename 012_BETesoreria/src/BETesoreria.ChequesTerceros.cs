/*
 * Builds and runs SQL queries over cheque tables (MOVCHEQ1/2/3, CALC_CHEQUES, LOGDETALLE) through
 * this.Environment, and checks caller-supplied cheque rows before an exchange or a deposit. The
 * query methods first clear the shared Environment.DB parameter list, then add parameters and
 * splice the remaining values into the SQL text. The two Preparar methods read the caller's
 * DataTable, enforce per-row rules, and return a new table with their own fixed columns. Each
 * failure is rethrown as a new Exception labelled with the method name, and most keep the original
 * as the inner exception.
 */
using SylaVel;
using Comunes;
using BE_Contabilidad;
using System;
using System.Collections.Generic;
using System.Data;

#nullable enable
namespace BE_Tesoreria;

public partial class BETesoreria
{
  /// <summary>
  /// Turns the entries of cp into arguments for the FN_ChequesTerceros table function plus a WHERE
  /// clause, and returns the rows of that query. Keys that match no case are ignored. A key left
  /// out keeps its default: an empty string drops its condition and a false flag drops its filter.
  /// ContaPresu only affects the third function argument.
  /// </summary>
  public DataTable ConsultarChequesTerceros(Dictionary<string, object> cp, bool ContaPresu = false)
  {
    DataTable DT = new DataTable();
    try
    {
      string str1 = "";
      string cuenta = "";
      string sucursales = "";
      string str4 = "";
      string aplica = "";
      string rechazo = "";
      string resguardo = "";
      string str5 = "";
      string fechaDesde = "";
      string fechaHasta = "";
      bool TACerrado = false;
      bool Cerrado = false;
      bool Clearing = false;
      bool taAceptado = false;
      bool taPendiente = false;
      bool giradoACasaMatriz = false;
      bool finEst = false;
      bool aceptado1 = false;
      bool Entregado = false;
      int Estado = 2;
      bool feTaTa = false;
      bool aplicado = false;
      string sqlConsulta = "";
      string sqlFiltro = "";
      string sqlEntregados = "";
      // The DB parameter list is shared, so it is cleared before any @ parameter is added.
      // Otherwise values left from an earlier call would still be attached when the query at the
      // end runs.
      this.Environment.DB.ClearAllParameters();
      foreach (string key in cp.Keys)
      {
        switch (key)
        {
          case "NUMEND":
            // The parameter is added even when the value is empty. In that case the SQL passes
            // NULL instead of @NUMEND, so the parameter is never referenced.
            str1 = FuncionesComunes.NNString(cp[key]);
            this.Environment.DB.AddParameter("@NUMEND", str1);
            break;
          case "ABIERT":
            // Quotes are doubled and the value is wrapped in quotes so it can be compared as a
            // literal, e.g. O'Brien becomes 'O''Brien'.
            cuenta = "'" + FuncionesComunes.NNString(cp[key]).Replace("'", "''") + "'";
            break;
          case "ACEPTA":
            // The list text from ParametrosLista is placed inside "IN (...)" in the filter. For
            // ESTCHQ and CTACTE the parentheses are added here instead, and CTACTE is upper-cased
            // first.
            sucursales = new BEContabilidad(this.Environment).ParametrosLista("ACEPTA", FuncionesComunes.NNString(cp[key]));
            break;
          case "ESTCHQ":
            str4 = "(" + new BEContabilidad(this.Environment).ParametrosLista("ESTCHQ", FuncionesComunes.NNString(cp[key]).Trim()) + ")";
            break;
          case "APLICA":
            aplica = FuncionesComunes.NNString(cp[key]);
            this.Environment.DB.AddParameter("@APLICA", aplica);
            break;
          case "RECHA":
            rechazo = FuncionesComunes.NNString(cp[key]);
            this.Environment.DB.AddParameter("@RECHA", rechazo);
            break;
          case "IS_RES":
            resguardo = FuncionesComunes.NNString(cp[key]);
            this.Environment.DB.AddParameter("@IS_RES", resguardo);
            break;
          case "CTACTE":
            str5 = "(" + new BEContabilidad(this.Environment).ParametrosLista("CTACTE", FuncionesComunes.NNString(cp[key]).ToUpper()) + ")";
            break;
          case "VERACE_T":
            TACerrado = FuncionesComunes.NNBoolean(cp[key]);
            break;
          case "CERRAD":
            Cerrado = FuncionesComunes.NNBoolean(cp[key]);
            break;
          case "VER_PA":
            Clearing = FuncionesComunes.NNBoolean(cp[key]);
            break;
          case "VERAPL":
            taAceptado = FuncionesComunes.NNBoolean(cp[key]);
            break;
          case "VER_AP_":
            taPendiente = FuncionesComunes.NNBoolean(cp[key]);
            break;
          case "ISCERR":
            giradoACasaMatriz = FuncionesComunes.NNBoolean(cp[key]);
            break;
          case "FINEST":
            finEst = FuncionesComunes.NNBoolean(cp[key]);
            break;
          case "ALLMOV":
            aceptado1 = FuncionesComunes.NNBoolean(cp[key]);
            break;
          case "FM_RES":
            Entregado = FuncionesComunes.NNBoolean(cp[key]);
            break;
          case "VER_TA":
            // Estado defaults to 2, and the NUMEST filter is added only when Estado < 2. So VER_TA
            // = 0 gives " AND C2.NUMEST = 0", and 2 or more gives no filter.
            Estado = FuncionesComunes.NNInt16(cp[key]);
            break;
          case "FETATA":
            feTaTa = FuncionesComunes.NNBoolean(cp[key]);
            break;
          case "NROCTA":
            aplicado = FuncionesComunes.NNBoolean(cp[key]);
            break;
          case "CTAPRO":
            // CTAPRO is read as a date, cut to the day, and written as a quoted eight-digit
            // year-month-day literal. It becomes the lower date bound; CODSUC below becomes the
            // upper bound.
            fechaDesde = "'" + FuncionesComunes.NNDateTime(cp[key]).Date.ToString("yyyyMMdd") + "'";
            break;
          case "CODSUC":
            fechaHasta = "'" + FuncionesComunes.NNDateTime(cp[key]).Date.ToString("yyyyMMdd") + "'";
            break;
        }
      }
      // Third argument: 0 when ContaPresu is false. When it is true, the argument is NULL if
      // NROCTA and FINEST are equal, and otherwise 1 or 0 following NROCTA; e.g. NROCTA true with
      // FINEST false gives 1. The sixth argument carries the upper date only when VER_PA is set,
      // and otherwise NULL.
      sqlConsulta = "SELECT * FROM [dbo].[FN_ChequesTerceros]("
        + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(str1), (object) "@NUMEND", (object) "NULL")) + ", "
        + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(aplica), (object) "@APLICA", (object) "NULL")) + ", "
        + FuncionesComunes.NNString(FuncionesComunes.IIf(ContaPresu, FuncionesComunes.IIf(aplicado == finEst, (object) "NULL", FuncionesComunes.IIf(aplicado, (object) 1, (object) 0)), (object) 0)) + ", "
        + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(rechazo), (object) "@RECHA", (object) "NULL")) + ", "
        + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(resguardo), (object) "@IS_RES", (object) "NULL")) + ", "
        + FuncionesComunes.NNString(FuncionesComunes.IIf(Clearing, (object) fechaHasta, (object) "NULL")) + ") C2";
      // "1 = 1" lets every optional condition start with AND. Both date bounds use the same
      // column: FECHAEST if VERACE_T is set, else FECHACIERRE if CERRAD is set, else FECHA. Each
      // paired flag filters only when exactly one of the pair is set. VERAPL alone gives ESTADOTA
      // = 2 and ALLMOV alone gives <> 2. ISCERR alone gives ESTADO = 3 and FETATA alone gives <>
      // 3. VER_AP_ alone gives ENTREGADO = 2, and FM_RES alone gives ISNULL(ENTREGADO, 0) <> 2, so
      // NULL counts as 0. Results are ordered by FECHA, then ASIENT.
      sqlFiltro = " WHERE 1 = 1"
        + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(cuenta), (object) (" AND C2.NROCTA = " + cuenta), (object) ""))
        + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(fechaDesde), (object) (" AND " + FuncionesComunes.NNString(FuncionesComunes.IIf(TACerrado, (object) "C2.FECHAEST", FuncionesComunes.IIf(Cerrado, (object) "C2.FECHACIERRE", (object) "C2.FECHA"))) + " >= " + fechaDesde), (object) ""))
        + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(fechaHasta), (object) (" AND " + FuncionesComunes.NNString(FuncionesComunes.IIf(TACerrado, (object) "C2.FECHAEST", FuncionesComunes.IIf(Cerrado, (object) "C2.FECHACIERRE", (object) "C2.FECHA"))) + " <= " + fechaHasta), (object) ""))
        + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(str4), (object) (" AND C2.ESTADO IN " + str4), (object) ""))
        + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(str5), (object) (" AND C2.CTAPRO IN " + str5), (object) ""))
        + FuncionesComunes.NNString(FuncionesComunes.IIf(taAceptado && !aceptado1, (object) " AND C2.ESTADOTA = 2", FuncionesComunes.IIf(taAceptado ? false : aceptado1, (object) " AND C2.ESTADOTA <> 2", (object) "")))
        + FuncionesComunes.NNString(FuncionesComunes.IIf(giradoACasaMatriz && !feTaTa, (object) " AND C2.ESTADO = 3", FuncionesComunes.IIf(giradoACasaMatriz ? false : feTaTa, (object) " AND C2.ESTADO <> 3", (object) "")))
        + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(sucursales), (object) (" AND C2.CODSUC IN (" + sucursales + ")"), (object) ""))
        + FuncionesComunes.NNString(FuncionesComunes.IIf(taPendiente && !Entregado, (object) " AND C2.ENTREGADO = 2", (object) ""))
        + FuncionesComunes.NNString(FuncionesComunes.IIf(taPendiente ? false : Entregado, (object) " AND ISNULL(C2.ENTREGADO, 0) <> 2", (object) ""))
        + FuncionesComunes.NNString(FuncionesComunes.IIf(Estado < 2, (object) (" AND C2.NUMEST = " + Estado.ToString()), (object) ""))
        + " ORDER BY C2.FECHA, C2.ASIENT";
      if (Entregado)
      {
        sqlEntregados = "SELECT C2.* FROM [dbo].[FN_ChequesTerceros]("
          + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(str1), (object) "@NUMEND", (object) "NULL")) + ", "
          + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(aplica), (object) "@APLICA", (object) "NULL")) + ", "
          + FuncionesComunes.NNString(FuncionesComunes.IIf(ContaPresu, FuncionesComunes.IIf(aplicado == finEst, (object) "NULL", FuncionesComunes.IIf(aplicado, (object) 1, (object) 0)), (object) 0)) + ", "
          + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(rechazo), (object) "@RECHA", (object) "NULL")) + ", "
          + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(resguardo), (object) "@IS_RES", (object) "NULL")) + ", NULL) C2 WHERE 1 = 1"
          + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(cuenta), (object) (" AND C2.NROCTA = " + cuenta), (object) ""))
          + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(fechaDesde), (object) (" AND " + FuncionesComunes.NNString(FuncionesComunes.IIf(TACerrado, (object) "C2.FECHAEST", (object) "C2.FECHA")) + " >= " + fechaDesde), (object) ""))
          + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(fechaHasta), (object) (" AND " + FuncionesComunes.NNString(FuncionesComunes.IIf(TACerrado, (object) "C2.FECHAEST", (object) "C2.FECHA")) + " <= " + fechaHasta), (object) ""))
          + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(str4), (object) (" AND C2.ESTADO IN " + str4), (object) ""))
          + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(str5), (object) (" AND C2.CTAPRO IN " + str5), (object) ""))
          + FuncionesComunes.NNString(FuncionesComunes.IIf(taAceptado && !aceptado1, (object) " AND C2.ESTADOTA = 2", FuncionesComunes.IIf(taAceptado ? false : aceptado1, (object) " AND C2.ESTADOTA <> 2", (object) "")))
          + FuncionesComunes.NNString(FuncionesComunes.IIf(giradoACasaMatriz && !feTaTa, (object) " AND C2.ESTADO = 3", FuncionesComunes.IIf(giradoACasaMatriz ? false : feTaTa, (object) " AND C2.ESTADO <> 3", (object) "")))
          + FuncionesComunes.NNString(FuncionesComunes.IIf(!string.IsNullOrEmpty(sucursales), (object) (" AND C2.CODSUC IN (" + sucursales + ")"), (object) ""))
          + FuncionesComunes.NNString(FuncionesComunes.IIf(taPendiente && !Entregado, (object) " AND C2.ENTREGADO = 2 ", (object) ""))
          + FuncionesComunes.NNString(FuncionesComunes.IIf(taPendiente ? false : Entregado, (object) " AND ISNULL(C2.ENTREGADO, 0) <> 2", (object) ""))
          + " ORDER BY C2.FECHA, C2.ASIENT";
        DT = this.Environment.Query(sqlEntregados);
      }
      // The function call and the filter are joined and run in one query. The @ parameters added
      // in the loop are bound here.
      return this.Environment.Query(sqlConsulta + sqlFiltro);
    }
    catch (Exception ex)
    {
      // The original exception is kept as the inner exception under a fixed label.
      throw new Exception("ChequesTBLL.ConsultarChequesTerceros", ex);
    }
  }

  /// <summary>
  /// Runs the CALC_SaldoCheque stored procedure with an estado and a number, and returns its result
  /// set. With no arguments it sends 0 and EEstadosCheques.Aceptado. The enum value goes in through
  /// the generic AddParameter.
  /// </summary>
  public DataTable ConsultarChequesTerceros(int NumAsi = 0, FuncionesComunes.EEstadosCheques Estado = FuncionesComunes.EEstadosCheques.Aceptado)
  {
    DataTable dataTable = new DataTable();
    try
    {
      this.Environment.DB.ClearAllParameters();
      this.Environment.DB.AddParameter<FuncionesComunes.EEstadosCheques>("@p_Estado", Estado);
      this.Environment.DB.AddParameter<int>("@p_Numero", NumAsi);
      string SQLComm = "EXECUTE [dbo].[CALC_SaldoCheque] @p_Estado, @p_Numero";
      dataTable = this.Environment.Query(SQLComm);
    }
    catch (Exception ex)
    {
      throw new Exception("ChequesTBLL.ConsultarChequesTerceros", ex);
    }
    return dataTable;
  }

  /// <summary>
  /// Returns every MOVCHEQ2 row with NUMINT = numInt, each joined to its MOVCHEQ3 rows by ASIENT,
  /// and orders the result by ASIENT and NUMINT. IMPORTE is CM3.IMPROT plus the IMPROT of MOVCHEQ3
  /// rows pointing back to that CM3.NUMCHE with COBPAG 'D' or empty. For example, 100 plus linked
  /// rows of 20 and 30 gives 150. With no linked rows, ISNULL keeps it at 100 instead of NULL. The
  /// LEFT JOINs keep a movement that has no MOVCHEQ1, COMPROBA or user match, leaving those columns
  /// NULL.
  /// </summary>
  public DataTable ConsultarMovChequesTerceros(long numInt)
  {
    DataTable dataTable = new DataTable();
    try
    {
      string sqlcomm = "" + "SELECT U.NOMBRE, CM2.FECHA, CM2.NROCHQ, CM2.NROCUE, CM2.ENTREGADO AS IS_RES,CM2.ESTADOTA AS IS_TA,  " + "  (CM3.IMPROT + ISNULL((SELECT SUM(ISNULL(IMPROT,0)) FROM MOVCHEQ3 WHERE NUMCHE_ = CM3.NUMCHE AND (COBPAG = 'D' OR COBPAG = '')),0))  AS IMPORTE, CM3.OBSERV, CM3.NROCHQ,   " + "CM2.NUMEND, CM2.NRODET, CM2.CODSUC, CM2.NROCTA, CM2.RECHAZO, CM2.NUMCHE, CM2.ASIENT, " + "CM3.COMPRO, CM3.NUMINT, CM3.NUMCHE_, CM3.TIPCOMP AS TIPOCOMP, CM3.NROCOMP, CM3.DEBCRE, CM3.IMPROT, CM3.COBPAG, CM3.ESTADO, CM3.AUDITORIA, " + "CM3.TIPASI, CM3.NUMCOM, CM3.ESTADOR, CM3.TIPO_, CM3.TIPCOI, CM3.NROCOI, CM3.NUM_TA, CM3.NUM_ITEM, CM3.NUMCOM_LQ, " + "CM1.AFECHA, CM2.FECHA AS FECHA_REAL, CM2.NUMINT, CM2.ASIENT, (CAST(CM2.FECHA AS datetime)) FECHASISTEMA, " + "CM2.FECHA3 as FECHA3,ISNULL(CM2.IS_PARCIAL,0) AS IS_PARCIAL,CM2.ESTADOTA, CM2.ASIENTA, " +
      "(CASE WHEN CM2.ESTADOTA =2 OR CM2.ESTADOTA =3 THEN (SELECT FECHA from MOVCHEQ2 where MOVCHEQ2.NUMINT = CM2.NUM_TA) ELSE NULL END) AS FECHA_TA, " + "(CASE WHEN CM2.ESTADOTA =2 OR CM2.ESTADOTA =3 THEN (SELECT IMPORTE from MOVCHEQ2 where MOVCHEQ2.NUMINT = CM2.NUM_TA) ELSE NULL END) AS TA_IMPORTE, " + "(CASE WHEN CM2.ENTREGADO =2 THEN (SELECT CM1.FECCHE FROM MOVCHEQ2 C2 JOIN MOVCHEQ1 CM1 ON CM1.NUMINT = C2.NUMINT where C2.NUMINT = CM2.NUMINT) ELSE NULL END) AS FECHA_ENTREGADO, " + 
      "(CASE WHEN CM2.ENTREGADO =2 THEN (SELECT CM2.IMPORTE FROM MOVCHEQ2 C2 JOIN MOVCHEQ1 CM1 ON CM1.NUMINT = C2.NUMINT where C2.NUMINT = CM2.NUMINT) ELSE NULL END) AS ENTREGADO_IMPORTE " + "FROM dbo.MOVCHEQ2 AS CM2 " + "JOIN dbo.MOVCHEQ3 AS CM3 ON CM2.ASIENT = CM3.ASIENT " + "LEFT OUTER JOIN dbo.MOVCHEQ1 AS CM1 ON CM1.NUMINT = CM3.NUM_TA " + "LEFT OUTER JOIN dbo.COMPROBA AS COM ON COM.NRODOCU = CM2.NROCTA AND COM.NUMINT = CM2.NUMCOM " + "LEFT OUTER JOIN dbo.USUARIOS AS U ON U.NUMERO_ = COM.NROUSU " + "WHERE CM2.NUMINT = " + numInt.ToString() + " ORDER BY ASIENT, NUMINT";
      dataTable = this.Environment.Query(sqlcomm);
    }
    catch (Exception ex)
    {
      throw new Exception("ChequesTBLL.ConsultarMovChequesTerceros", ex);
    }
    return dataTable;
  }

  /// <summary>
  /// Builds the column name from NumEst, so NumEst 3 reads SALDO3, and returns the largest value of
  /// that column among CALC_CHEQUES rows for NumInt. On error it appends the original message to
  /// the label instead of nesting the exception.
  /// </summary>
  public int ConsultarCtaCteChequesTerceros(int NumInt, int NumEst)
  {
    try
    {
      string sql = "SELECT MAX(SALDO" + NumEst.ToString() + ") FROM CALC_CHEQUES WHERE NUMINT = " + NumInt.ToString();
      return this.Environment.DB.GetNumber(sql);
    }
    catch (Exception ex)
    {
      throw new Exception("ChequesTBLL.ConsultarCtaCteChequesTerceros Error: " + ex.Message);
    }
  }

  /// <summary>
  /// Copies only the rows whose SALDO is 1 into a new table with a fixed schema. Other rows are
  /// skipped, and an empty input gives an empty table that still has the columns. All copied rows
  /// must share one ASIENT. The cash-desk permission checks run once, on the first copied row, and
  /// flag1 records that they passed.
  /// </summary>
  public DataTable PrepararCanjeChequesTerceros(DataTable dtCheques)
  {
    string str1 = "";
    try
    {
      DataTable dataTable = new DataTable();
      dataTable.Columns.Add("NUMINT", Type.GetType("System.Int64"));
      dataTable.Columns.Add("NUMEST", Type.GetType("System.Int32"));
      dataTable.Columns.Add("FECHA", Type.GetType("System.DateTime"));
      dataTable.Columns.Add("NROCTA", Type.GetType("System.String"));
      dataTable.Columns.Add("TIPCUE", Type.GetType("System.Int64"));
      dataTable.Columns.Add("NROCHQ", Type.GetType("System.Int64"));
      dataTable.Columns.Add("IMPORTE", Type.GetType("System.Decimal"));
      dataTable.Columns.Add("SALDO", Type.GetType("System.Int32"));
      dataTable.Columns.Add("CODSUC", Type.GetType("System.Int32"));
      dataTable.Columns.Add("ASIENT", Type.GetType("System.Int64"));
      dataTable.Columns.Add("CHECK", Type.GetType("System.Boolean"));
      dataTable.Columns.Add("TIPORIG", Type.GetType("System.Int64"));
      dataTable.Columns.Add("NCOMCHQ", Type.GetType("System.Int64"));
      dataTable.Columns.Add("AUNCOMPT", Type.GetType("System.Int64"));
      dataTable.Columns.Add("MONEDA", Type.GetType("System.Decimal"));
      dataTable.Columns.Add("VALOR", Type.GetType("System.Decimal"));
      bool flag1 = false;
      foreach (DataRow row in (InternalDataCollectionBase) dtCheques.Rows)
      {
        if (FuncionesComunes.NNInt32(row["SALDO"]) == 1)
        {
          DataRow row1 = dataTable.NewRow();
          // str1 starts empty, so the first copied row fixes the ASIENT. Any later copied row with
          // a different ASIENT stops the whole operation with CTE_005.
          if (str1 != FuncionesComunes.NNString(row["ASIENT"]))
          {
            if (string.IsNullOrEmpty(str1))
              str1 = FuncionesComunes.NNString(row["ASIENT"]);
            else
              throw new Exception("CTE_005: No se puede procesar la operación dado que existen diferentes asientos.");
          }
          if (!flag1)
          {
            string str2 = (string) null;
            DataTable dataTable1 = (DataTable) null;
            DataTable dataTable2 = (DataTable) null;
            int num1 = 0;
            // Looks up the cash-desk code and user name of the user on the COMPROBA row whose
            // NUMINT equals that ASIENT. If no row matches, Rows[0] throws, and the catch below
            // wraps that error.
            string sql1 = "SELECT USUARIOS.CODCAJ AS CODCAJ, USUARIOS.USUARIO AS USUARIO FROM COMPROBA,USUARIOS WHERE COMPROBA.NROUSU = USUARIOS.NUMERO_ AND NUMINT = '" + FuncionesComunes.NNString((object) str1).Replace("'", "''") + "'";
            dataTable2 = this.Environment.Query(sql1);
            DataRow dataRow = dataTable2.Rows[0];
            // The desk code is zero-padded, its rightmost five characters are kept, and "00000-"
            // is put in front; e.g. CODCAJ 12 gives 00000-00012. The raw CODCAJ is kept in num1
            // for the branch lookup.
            str2 = "00000-" + FuncionesComunes.Right("00000" + FuncionesComunes.NNString(dataRow["CODCAJ"]), 5);
            num1 = FuncionesComunes.NNInt32(dataRow["CODCAJ"]);
            // The current user needs a CAJASUSR row for that desk with PERMISO 1. A missing row
            // and any other PERMISO value both raise CTE_003.
            string sql2 = "SELECT PERMISO FROM CAJASUSR WHERE NROLEG = " + this.Environment.Usuario.NUMERO_.ToString() + " AND NROCAJ = '00000' AND CODCAJ = '" + str2.Replace("'", "''") + "'";
            dataTable2 = this.Environment.Query(sql2);
            if (dataTable2.Rows.Count > 0)
            {
              if (FuncionesComunes.NNInt32(dataTable2.Rows[0]["PERMISO"]) != 1)
                throw new Exception("CTE_003: El usuario no tiene permiso para ser usado en la caja.");
            }
            else
              throw new Exception("CTE_003: El usuario no tiene permiso para ser usado en la caja.");
            // All SUCURSAL rows are loaded and filtered in memory to NUMERO_ equal to the desk
            // code. No rows at all raises CTE_007, and no branch with that number raises CTE_006.
            string sql3 = "SELECT * FROM SUCURSAL";
            dataTable1 = this.Environment.Query(sql3);
            if (dataTable1.Rows.Count > 0)
            {
              bool flag2 = false;
              DataView defaultView = dataTable1.DefaultView;
              defaultView.RowFilter = "NUMERO_ = " + num1.ToString();
              if (defaultView.Count == 0)
                throw new Exception("CTE_006: El número de caja del cheque debe coincidir con el cod. de sucursal del usuario, en caso de cheques de terceros.");
              // For each matching branch, the desk code is rebuilt from NUMERO_ and the permission
              // is checked again. The first branch with PERMISO 1 marks the check as passed and
              // ends the loop. If none qualifies, CTE_009 is raised.
              foreach (DataRowView dataRowView in defaultView)
              {
                str2 = "00000-" + FuncionesComunes.Right("00000" + FuncionesComunes.NNString(dataRowView["NUMERO_"]), 5);
                string sql4 = "SELECT PERMISO FROM CAJASUSR WHERE NROLEG = " + this.Environment.Usuario.NUMERO_.ToString() + " AND NROCAJ = '00000' AND CODCAJ = '" + str2.Replace("'", "''") + "'";
                dataTable2 = this.Environment.Query(sql4);
                if (dataTable2.Rows.Count > 0 && FuncionesComunes.NNInt16(dataTable2.Rows[0]["PERMISO"]) == 1)
                {
                  flag2 = true;
                  FuncionesComunes.NNInt64(dataRowView["NUMINT"]);
                  flag1 = true;
                  break;
                }
              }
              if (!flag2)
                throw new Exception("CTE_009: El usuario no tiene habilitada la caja correspondiente a la sucursal en la pestaña cajas de la opción de mantenimiento de usuarios.");
            }
            else
              throw new Exception("CTE_007: No hay Sucursales cargadas");
          }
          // FECHA comes from FCORI and TIPORIG repeats NUMEST. The output SALDO receives the
          // cheque IMPORTE. CHECK receives the source SALDO, which is 1 for every row that reaches
          // this point.
          row1["NUMINT"] = row["NUMINT"];
          row1["CODSUC"] = row["CODSUC"];
          row1["NROCTA"] = row["NROCTA"];
          row1["TIPCUE"] = row["TIPCUE"];
          row1["NROCHQ"] = row["NROCHQ"];
          row1["IMPORTE"] = row["IMPORTE"];
          row1["NUMEST"] = row["NUMEST"];
          row1["FECHA"] = row["FCORI"];
          row1["ASIENT"] = row["ASIENT"];
          row1["SALDO"] = row["IMPORTE"];
          row1["CHECK"] = row["SALDO"];
          row1["TIPORIG"] = row["NUMEST"];
          row1["NCOMCHQ"] = row["NCOMCHQ"];
          row1["AUNCOMPT"] = row["AUNCOMPT"];
          // A MONEDA of zero is replaced by 1, and VALOR is IMPORTE divided by MONEDA. For
          // example, IMPORTE 500 with MONEDA 0 stores MONEDA 1 and VALOR 500. IMPORTE 500 with
          // MONEDA 2.5 gives VALOR 200.
          row1["MONEDA"] = (object) FuncionesComunes.NNDecimal((object) FuncionesComunes.IIf(FuncionesComunes.NNDecimal(row["MONEDA"]) == Decimal.Zero, (object) 1, row["MONEDA"]));
          if (FuncionesComunes.NNInt32(row1["MONEDA"]) != 0)
            row1["VALOR"] = (object) (FuncionesComunes.NNDecimal(row["IMPORTE"]) / FuncionesComunes.NNDecimal(row1["MONEDA"]));
          dataTable.Rows.Add(row1);
        }
      }
      return dataTable;
    }
    catch (Exception ex)
    {
      throw new Exception("ChequesTBLL.PrepararCanjeChequesTerceros", ex);
    }
  }

  /// <summary>
  /// Checks every row of dtCheques for a deposit, totals IMPORTE into sum, and moves ultFecha
  /// forward to the latest FECHA found. It then returns each cheque's latest TIPODOC 215 log data
  /// in a new table. sum is reset to zero. ultFecha is not reset, so it only moves later than the
  /// value the caller passed in. Without permission "061", or with no rows, it returns a table with
  /// no columns and sum stays 0.
  /// </summary>
  public DataTable PrepararDepositoChequesTerceros(
    DataTable dtCheques,
    ref Decimal sum,
    ref DateTime ultFecha)
  {
    DataTable dataTable = new DataTable();
    sum = new Decimal();
    try
    {
      if (this.Environment.UH.TienePermiso("061") && dtCheques.Rows.Count != 0)
      {
        string sql;
        foreach (DataRow row in (InternalDataCollectionBase) dtCheques.Rows)
        {
          // Every row must have SALDO 1 and CHEQUEPROPIO other than 1. A single failing row stops
          // the whole batch with TEE_002, so the total is never partial.
          if (FuncionesComunes.NNInt32(row["SALDO"]) == 1 && FuncionesComunes.NNInt32(row["CHEQUEPROPIO"]) != 1)
          {
            sum += FuncionesComunes.NNDecimal(row["IMPORTE"]);
            if (FuncionesComunes.NNDate(row["FECHA"]) > ultFecha)
              ultFecha = FuncionesComunes.NNDate(row["FECHA"]);
          }
          else
            throw new Exception("TEE_002: No se puede depositar ese cheque.");
          // The cheque's newest MOVCHEQ2 row, by ASIENT, must have CODSUC 1, or the batch stops
          // with TEE_002. If the cheque has no MOVCHEQ2 row, Rows[0] throws and the catch wraps
          // that error.
          sql = "SELECT TOP 1 CODSUC FROM MOVCHEQ2 WHERE NUMINT = " + FuncionesComunes.NNString(row["NUMINT"]) + " ORDER BY ASIENT DESC";
          if (FuncionesComunes.NNInt32(this.Environment.Query(sql).Rows[0]["CODSUC"]) != 1 && FuncionesComunes.NNInt32(row["CHEQUEPROPIO"]) != 1)
            throw new Exception("TEE_002: No se puede depositar ese cheque.");
        }
        // The total is rounded to two decimals only after all rows are added. Math.Round's default
        // rounds halves to even, so 10.125 becomes 10.12.
        sum = Math.Round(sum, 2);
        long num1 = 0;
        DataTable dataTable1 = (DataTable) null;
        dataTable.Columns.Add("NUMINT", Type.GetType("System.Int64")).AllowDBNull = true;
        dataTable.Columns.Add("FECCHE", Type.GetType("System.DateTime")).AllowDBNull = true;
        dataTable.Columns.Add("IMPORTE", Type.GetType("System.Decimal")).AllowDBNull = true;
        dataTable.Columns.Add("NROCTA", Type.GetType("System.String")).AllowDBNull = true;
        dataTable.Columns.Add("TIPCUE", Type.GetType("System.Int64")).AllowDBNull = true;
        dataTable.Columns.Add("NUMEST", Type.GetType("System.Int32")).AllowDBNull = true;
        dataTable.Columns.Add("MONEDA", Type.GetType("System.Decimal")).AllowDBNull = true;
        // For each cheque, LOGDETALLE rows with NRODOC = NUMINT and TIPODOC 215 are read, and the
        // last row as returned supplies FECCHE (NUEVO3), IMPORTE (NUEVO6), NROCTA and TIPCUE.
        // MONEDA and NUMEST come from the cheque row. A cheque with no such log row adds nothing.
        foreach (DataRow row in (InternalDataCollectionBase) dtCheques.Rows)
        {
          num1 = FuncionesComunes.NNInt64(row["NUMINT"]);
          sql = "SELECT * FROM LOGDETALLE WHERE NRODOC = " + num1.ToString() + " AND TIPODOC = 215";
          dataTable1 = this.Environment.Query(sql);
          if (dataTable1.Rows.Count > 0)
          {
            DataRow row1 = dataTable1.Rows[dataTable1.Rows.Count - 1];
            DataRow row2 = dataTable.NewRow();
            row2["NUMINT"] = (object) num1;
            row2["FECCHE"] = row1["NUEVO3"];
            row2["IMPORTE"] = row1["NUEVO6"];
            row2["NROCTA"] = row1["NROCTA"];
            row2["TIPCUE"] = row1["TIPCUE"];
            row2["MONEDA"] = row["MONEDA"];
            row2["NUMEST"] = row["NUMEST"];
            dataTable.Rows.Add(row2);
          }
        }
        // Every output row must match the first row's MONEDA, compared after NNInt32 conversion.
        // So 1 and 1 pass, while 1 and 2 raise TEE_006.
        if (dataTable.Rows.Count > 0)
        {
          int num2 = FuncionesComunes.NNInt32(dataTable.Rows[0]["MONEDA"]);
          foreach (DataRow row in (InternalDataCollectionBase) dataTable.Rows)
          {
            if (num2 != FuncionesComunes.NNInt32(row["MONEDA"]))
              throw new Exception("TEE_006: No se pueden depositar cheques con moneda diferente");
          }
        }
      }
    }
    catch (Exception ex)
    {
      throw new Exception("ChequesTBLL.PrepararDepositoChequesTerceros", ex);
    }
    return dataTable;
  }

  /// <summary>
  /// Returns false without querying when movCheq3 is null or NUMINT_ is 0. Otherwise it sets
  /// ASIENT_ to the highest ASIENT among MOVCHEQ3 rows whose NUMCHE_ is NUMINT_, then returns the
  /// object's own Validar result. The caller's object keeps the updated ASIENT_.
  /// </summary>
  public bool ValidarUltimoEstadoCheque(ref MOVCHEQUES3 movCheq3)
  {
    try
    {
      if (movCheq3 == null)
        return false;
      if (movCheq3.NUMINT_ == 0L)
        return false;
      movCheq3.ASIENT_ = this.Environment.DB.GetNumber("SELECT MAX(ASIENT) FROM MOVCHEQ3 WHERE NUMCHE_ = " + movCheq3.NUMINT_.ToString());
      return ((Tabla) movCheq3).Validar();
    }
    catch (Exception ex)
    {
      throw new Exception("ChequesTBLL.ValidarUltimoEstadoCheque" + ex.Message);
    }
  }

  /// <summary>
  /// Returns the NUMINT and NUMEST of the MOVCHEQ2 rows for NumInt, newest ASIENT first, so Rows[0]
  /// is the latest movement. Ninguno adds no state filter. Any other value filters NUMEST by the
  /// enum's integer value.
  /// </summary>
  private DataTable UltimoMov(
    int NumInt,
    FuncionesComunes.EEstadosCheques Estado = FuncionesComunes.EEstadosCheques.Ninguno)
  {
    DataTable dataTable = new DataTable();
    try
    {
      string sqlcomm = "SELECT NUMINT, NUMEST FROM MOVCHEQ2 WHERE NUMINT = " + FuncionesComunes.NNString((object) NumInt) + FuncionesComunes.NNString(FuncionesComunes.IIf(Estado != FuncionesComunes.EEstadosCheques.Ninguno, (object) (" AND NUMEST = " + FuncionesComunes.NNString((object) (int) Estado)), (object) "")) + " ORDER BY ASIENT DESC";
      dataTable = this.Environment.Query(sqlcomm);
    }
    catch (Exception ex)
    {
      throw new Exception("ChequesTBLL.UltimoMov", ex);
    }
    return dataTable;
  }

  /// <summary>
  /// Calls the overload that also reports a problem text, and discards that text, returning only
  /// the success flag.
  /// </summary>
  public bool EliminarMovimiento(DataRow drMovSel)
  {
    string problema = "";
    return this.EliminarMovimiento(drMovSel, ref problema);
  }
}
