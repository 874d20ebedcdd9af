/*
 * Runs read queries over cash accounts (CAJAS), shifts (MOVCAJAS), card coupons, cheques and
 * permissions, builds the row set for a transfer entry, and reverses a cheque deposit. Most
 * queries follow one pattern: clear the shared parameter list on Environment.DB, add named values,
 * build SQL text whose @ placeholders match those names, then call Environment.Query or GetNumber.
 * Because that parameter list is shared state, parameters must be added after the clear and before
 * the call that uses them. Failures are rethrown as a new Exception carrying an Errores message,
 * usually with the original as inner exception. GrabarAnulacionDeposito is the only method that
 * writes, and it does so inside a transaction.
 */
using System;
using System.Data;
using SylaVel;
using System.Collections.Generic;
using BE_Contabilidad;
using Comunes;

using Newtonsoft.Json;
using TodoPagoConnector;
using System.Text;
using System.Linq;

namespace BE_Tesoreria
{
    public partial class BETesoreria
    {
        /// <summary>
        /// Returns the balance of each active cash account whose shift is open. The cp entries set
        /// optional number bounds and a sign filter. SinCtaCte picks the source of COD and the sort
        /// column. nroTurno 0 makes each account use its own shift from CAJASTURNOS. The account
        /// nroCaja is left out of the result.
        /// </summary>
        public DataTable ConsultarSaldosDetalleCajas(Dictionary<string, object> cp, int SinCtaCte, long nroTurno = 0, int nroCaja = 0, DataTable dtTurnos = null)
        {
            DataTable dt = new DataTable();
            try
            {
                // Zero means the bound is absent. In that case the matching condition is never
                // appended to the SQL.
                Int32 NroCajaDes = 0;
                Int32 NroCajaHas = 0;
                Boolean bpositivos = false;
                Boolean bnegativos = false;

                // Keys that match none of the four Parametros names are ignored. Values are
                // converted through NNInt32 and NNBoolean rather than cast directly.
                foreach (string p in cp.Keys)
                {
                    if (p == Parametros.nctadesde)
                    {
                        NroCajaDes = cp[p].NNInt32();
                    }
                    else if (p == Parametros.nctahasta)
                    {
                        NroCajaHas = cp[p].NNInt32();
                    }
                    else if (p == Parametros.bpositivos)
                    {
                        bpositivos = cp[p].NNBoolean();
                    }
                    else if (p == Parametros.bnegativos)
                    {
                        bnegativos = cp[p].NNBoolean();
                    }
                }

                string sql = string.Empty;
                // SinCtaCte 0 takes COD from the account (C.NUMERO_), and any other value takes it
                // from the shift (T.NUMERO_). The sort below uses T.NUMERO_ only when SinCtaCte is
                // exactly 1.
                sql += "SELECT " + ((SinCtaCte == 0) ? "C.NUMERO_" : "T.NUMERO_") +" AS COD";
                sql += ", T.NROMOV_ AS TURNO";
                // Only bpositivos set zeroes negative balances, and only bnegativos set zeroes
                // positive ones. Both or neither return the raw SALDO_. For example, a balance of
                // -50 with only bpositivos comes back as 0. Rows are never dropped by this filter,
                // only zeroed.
                sql += ", " + (((bpositivos) && (!bnegativos)) ? " CASE WHEN C.SALDO_ > 0 THEN C.SALDO_ ELSE 0 END AS SALDO_" : ((bnegativos) && (!bpositivos)) ? " CASE WHEN C.SALDO_ < 0 THEN C.SALDO_ ELSE 0 END AS SALDO_" : " C.SALDO_");
                // The INNER JOIN keeps an account only if the chosen shift exists and its CIERRE_
                // is null or 0. With @pnroturno non-zero, every account is joined to that single
                // shift. A null name is reported as 'CUENTA HUERFANA'. Passing nroCaja 0 excludes
                // the account numbered 0.
                sql += " , RTRIM(ISNULL(C.NOMBRE_, 'CUENTA HUERFANA')) AS NOMBRE_, C.SOLOESCAJA_ "
                    + "FROM CAJAS C "
                    + "LEFT JOIN CAJASTURNOS CT ON C.NUMERO_ = CT.NRO_CAJA "
                    + "INNER JOIN MOVCAJAS T ON T.NROMOV_ = (CASE WHEN @" + Parametros.pnroturno + " <> 0 THEN @" + Parametros.pnroturno + " ELSE CT.NRO_TURNO END) AND ISNULL(T.CIERRE_, 0) = 0 "
                    + "WHERE C.BAJA_ = 0 AND C.SOLOESCAJA_ = 0 AND C.NUMERO_ <> @" + Parametros.pnrocaja;
                // Both bounds are inclusive. For example, desde 10 and hasta 20 keep accounts 10
                // through 20.
                sql += NroCajaDes != 0 ? " AND C.NUMERO_ >= @" + Parametros.pnctadesde : "";
                sql += NroCajaHas != 0 ? " AND C.NUMERO_ <= @" + Parametros.pnctahasta : "";
                sql += (SinCtaCte == 1) ? " ORDER BY T.NUMERO_" : " ORDER BY C.NUMERO_";

                // All four parameters are added even when a bound clause was not appended. A
                // parameter the text does not reference is simply not used.
                this.Environment.DB.ClearAllParameters();
                this.Environment.DB.AddParameter(Parametros.pnroturno, nroTurno);
                this.Environment.DB.AddParameter(Parametros.pnrocaja, nroCaja);
                this.Environment.DB.AddParameter(Parametros.pnctadesde, NroCajaDes);
                this.Environment.DB.AddParameter(Parametros.pnctahasta, NroCajaHas);
                dt = Environment.Query(sql);
            }
            catch (Exception e)
            {
                throw new Exception(Errores.eCajas, e);
            }

            return dt;
        }

        /// <summary>
        /// Works in two modes. With cuenta empty, it returns every active account except nroCaja,
        /// for example as transfer targets. With cuenta given, it returns only the row whose
        /// NUMERO_ equals cuenta, and BAJA_ is not checked.
        /// </summary>
        public DataTable ConsultarCtasCajaParaTraspaso(int nroCaja, string cuenta = "")
        {
            DataTable dt = new DataTable();
            try
            {
                this.Environment.DB.ClearAllParameters();
                this.Environment.DB.AddParameter(Parametros.pnrocaja, nroCaja);
                this.Environment.DB.AddParameter(Parametros.pcuenta, cuenta );
                // WHERE 1=1 lets each optional condition be appended with a leading AND. The BAJA_
                // filter and the choice of comparison both depend only on whether cuenta is empty.
                string sql = "SELECT * FROM CAJAS WHERE 1=1"
                            + (string.IsNullOrEmpty(cuenta) ? " AND BAJA_ = 0" : "")
                            + " AND "
                            + (!string.IsNullOrEmpty(cuenta) ? "NUMERO_ = @" + Parametros.pcuenta : "NUMERO_ <> @" + Parametros.pnrocaja);
                dt = Environment.Query(sql);
            }
            catch (Exception err)
            {
                throw new Exception(Errores.eCajas, err);
            }

            return dt;
        }

        /// <summary>
        /// Returns accounts that have a shift row, with a fixed-width label in NOMBRE_. The label
        /// is the number padded to 20 characters, then the currency code ('$' when missing) padded
        /// to 10, then the trimmed name, all cut to 70 characters. For example, account 12 with no
        /// currency gives "12", 18 spaces, "$", 9 spaces, then the name. TASA_ defaults to 1 when
        /// no DIVISAS row matches.
        /// </summary>
        public DataTable ConsultarCtasCajas(int nroCaja = 0, int nroTurno = 0, DateTime ConTasaAFecha = default(DateTime))
        {
            DataTable dt = new DataTable();
            // The INNER JOIN on C.NROMOV_ drops accounts whose NROMOV_ has no MOVCAJAS row. The
            // LEFT JOINs keep accounts that have no currency set.
            string sql = @"select CAST(cast(C.NUMERO_ as varchar(10))+ space(20-LEN(CAST(C.NUMERO_ as varchar(10)))) + isnull(CT.MONEDA_,'$') + space(10-LEN(isnull(CT.MONEDA_,'$'))) +RTRIM(C.NOMBRE_) as varchar(70)) NOMBRE_,
                            C.NUMERO_, C.SALDO_, ISNULL(D.DESCRIPCION_, '$') MONEDA_, ISNULL(D.CUENTACAMBIO_, 1) TASA_
                            from CAJAS C INNER JOIN MOVCAJAS M ON C.NROMOV_=M.NROMOV_
                            LEFT JOIN CAJASTURNOS CT ON C.NUMERO_=CT.NRO_CAJA
                            LEFT JOIN DIVISAS D ON D.CODIGO_ = CT.MONEDA_
                            WHERE 1=1";
            try
            {
                this.Environment.DB.ClearAllParameters();
                // A filter is added only for a value above 0. Zero or a negative value leaves that
                // filter out, so the default call returns every joined account.
                if (nroCaja > 0)
                {
                    sql += " AND C.NUMERO_=@" + Parametros.pcnumero;
                    this.Environment.DB.AddParameter(Parametros.pcnumero, nroCaja);
                }

                if (nroTurno > 0)
                {
                    sql += " AND M.NROMOV_=@" + Parametros.pmnromov;
                    this.Environment.DB.AddParameter(Parametros.pmnromov, nroTurno);
                }

                dt = Environment.Query(sql);

                // Rates are replaced only when a date is passed. A row whose exchange account is 1
                // gets rate 1, and every other row gets ObtenerTasa for that account as of
                // ConTasaAFecha. Rows are changed in memory only.
                if(ConTasaAFecha != default(DateTime))
                {   
                    foreach(DataRow dr in dt.Rows)
                    {
                        // TOMAR TASA DE CAMBIO VIGENTE A UNA FECHA
                        if(dr[Parametros.cuentacambio].NNInt16() != 1)
                            dr[Parametros.tasa] = this.ObtenerTasa(dr[Parametros.cuentacambio].NNInt16(), 1, ConTasaAFecha);
                        else
                            dr[Parametros.tasa] = 1;
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(Errores.eCajas, e);
            }

            return dt;
        }

        /// <summary>
        /// Returns card plans whose MODALIDAD_ is one of the four listed codes, or whose POSNET_ is
        /// '3'. No parameters are set, and the text references none.
        /// </summary>
        public DataTable ConsultarTarjetasPosNet()
        {
            string sql = @"SELECT * FROM PLANTARJETAS
                            WHERE MODALIDAD_ IN ('ST','EE','EP','DE') OR POSNET_='3' ";
            try
            {
                return Environment.Query(sql);
            }
            catch (Exception e)
            {
                throw new Exception(Errores.eOperacionTarjeta, e);
            }
        }

        /// <summary>
        /// Returns card plans whose POSNET_ is '2' or '4'. Errors are wrapped in
        /// eConsultarTarjetasNoIntegradas.
        /// </summary>
        public DataTable ConsultarTarjetasNoIntegradas()
        {
            string sql = @"SELECT * FROM PLANTARJETAS
                            WHERE POSNET_ IN ('2','4')";
            try
            {
                return Environment.Query(sql);
            }
            catch (Exception e)
            {
                throw new Exception(Errores.eConsultarTarjetasNoIntegradas, e);
            }
        }

        /// <summary>
        /// Returns every row of MOVBANCOS, since the query text has no WHERE clause.
        /// </summary>
        public DataTable ConsultarTransferencias(int NumAsi = 0)
        {
            DataTable dt = new DataTable();
            string sql = @"SELECT * FROM MOVBANCOS ";
            try
            {
                this.Environment.DB.ClearAllParameters();
                this.Environment.DB.AddParameter(Parametros.pasient, NumAsi);
                dt = Environment.Query(sql);
            }
            catch (Exception e)
            {
                throw new Exception(Errores.eConsultarTransferencias, e);
            }

            return dt;
        }

        /// <summary>
        /// Builds the DataSet for a transfer report. Its "Asiento" table holds the entry lines that
        /// match movements of shift nroTurnoOrig. Its "Empresa" table holds one row with the logo,
        /// company name and a title sentence. The shift must exist; otherwise eMovCajaInexistente
        /// is thrown and then wrapped in eNoSonDatosCorrectos. With DiseñoReporte set, nroAsiento
        /// is replaced by the highest entry number (0 when ASIENTOS is empty).
        /// </summary>
        public DataSet ConsultarDatosReporteTraspaso(int nroAsiento, int nroTurnoOrig, Boolean DiseñoReporte = false)
        {
            DataSet ds = new DataSet();
            DataTable Datos = new DataTable();
            DataTable Turno1 = null;
            try
            {

                // tcab only supplies the column layout for rowcab. The row is never added to the
                // table or to the returned DataSet; its values feed the title text.
                DataTable tcab = new DataTable();
                tcab.Columns.Add("Caja", System.Type.GetType(Parametros.puntodatotexto));
                tcab.Columns.Add("Usuario", System.Type.GetType(Parametros.puntodatotexto));
                tcab.Columns.Add("Apertura", System.Type.GetType(Parametros.puntodatotexto));
                tcab.Columns.Add("Cierre", System.Type.GetType(Parametros.puntodatotexto));

                MOVCAJAS turno1 = new MOVCAJAS(this.Environment);
                turno1.NROMOV_ = nroTurnoOrig;
                // Validar must succeed before FECAPE_ and FECCIE_ are read. NROMOV_ is then passed
                // to the query as the shift key.
                if (!turno1.Validar())
                {
                    throw new Exception(Errores.eMovCajaInexistente);
                }
                DataRow rowcab = tcab.NewRow();
                rowcab["Caja"] = this.Cajas.NOMBRE_;
                rowcab["Usuario"] = this.Environment.Usuario.NOMBRE_;
                rowcab["Apertura"] = (turno1.FECAPE_.NNDate()).ToShortDateString();
                // A closing date equal to DateTime.MinValue means the shift is not closed. Cierre
                // is then empty, and the title omits its closing part.
                rowcab["Cierre"] = (turno1.FECCIE_ == DateTime.MinValue ? string.Empty : turno1.FECCIE_.NNDate().ToShortDateString());
                if (DiseñoReporte)
                {
                    // WITH (NOLOCK) reads the maximum without waiting on locks held by other
                    // writers, so an uncommitted entry number can be returned.
                    string query = @"SELECT ISNULL(MAX(NUMERO_), 0) FROM ASIENTOS WITH (NOLOCK)";
                    nroAsiento = this.Environment.GetNumber(query);
                }

                // A line with INGRESO_ 0 shows its EGRESO_ under INGRESO_ and its INGRESO_ (0)
                // under EGRESO_. Any other line shows 0 in both. MOVCAJA is PARAMETRO_ as an int,
                // signed by the amount's direction. For example, INGRESO_ 0, EGRESO_ 150 and
                // PARAMETRO_ '7' give INGRESO_ 150 and MOVCAJA -7. A line appears only if its
                // non-zero amount equals IMPORTE_ of a movement in the shift. GROUP BY merges the
                // copies that several same-amount movements would create. A non-numeric PARAMETRO_
                // makes the CAST, and so the query, fail.
                string sql = @"SELECT DA.REGLON_ DETALLE_, 
                                CASE WHEN INGRESO_ = 0 THEN DA.INGRESO_ ELSE 0 END EGRESO_, CASE WHEN INGRESO_ = 0 THEN DA.EGRESO_ ELSE 0 END INGRESO_, 
                                CASE WHEN INGRESO_ = 0 THEN CASE WHEN EGRESO_ >= 0 THEN -1 * CAST(PARAMETRO_ AS int)
								                                                        ELSE CAST(PARAMETRO_ AS int)
                                                                                        END
                                                            ELSE CASE WHEN EGRESO_ < 0 THEN -1 * CAST(PARAMETRO_ AS int) 
                                                                                        ELSE CAST(PARAMETRO_ AS int)
                                                                                        END
                                                            END MOVCAJA
                                ,CASE WHEN INGRESO_ = 0 THEN DA.INGRESO_ ELSE 0 END AS INGRESOTRASPASOORIGEN_
                                ,CASE WHEN INGRESO_ = 0 THEN 0 ELSE DA.EGRESO_ END AS EGRESOTRASPASODESTINO_
                                    FROM DETASIENTOS DA 
                                    INNER JOIN ASIENTOS A ON DA.NUMERO_ = A.NUMERO_
                                    LEFT JOIN MOVCAJAS M ON CASE WHEN INGRESO_ = 0 THEN EGRESO_ ELSE INGRESO_ END = M.IMPORTE_
                                    WHERE A.NUMERO_ = @" + Parametros.pnumeroasiento +
                                     @" AND M.NROMOV_ = @" + Parametros.pmnromov +
                                    @" GROUP BY DA.REGLON_,DA.INGRESO_, CASE WHEN INGRESO_ = 0 THEN DA.EGRESO_ ELSE 0 END,
                                                CASE WHEN INGRESO_ = 0 THEN 0 ELSE DA.EGRESO_ END,
                                                CASE WHEN INGRESO_ = 0 THEN CASE WHEN EGRESO_ >= 0 THEN -1 * CAST(PARAMETRO_ AS int)
								                                                                        ELSE CAST(PARAMETRO_ AS int)
                                                                                                        END
                                                                            ELSE CASE WHEN EGRESO_ < 0 THEN -1 * CAST(PARAMETRO_ AS int) 
                                                                                                        ELSE CAST(PARAMETRO_ AS int)
                                                                                                        END
                                                                            END,
                                                            DA.PARAMETRO_";
                // The parameters are set after the DiseñoReporte branch, so the overridden entry
                // number is the one bound to the query.
                this.Environment.DB.ClearAllParameters();
                this.Environment.DB.AddParameter(Parametros.pmnromov, turno1.NROMOV_);
                this.Environment.DB.AddParameter(Parametros.pnumeroasiento, nroAsiento);
                Turno1 = this.Environment.Query(sql);

                // The name is the key under which the table is reached in the returned DataSet.
                Turno1.TableName = "Asiento";

                string hasta = string.Empty;

                if (rowcab != null)
                {
                    // Produces a title such as "Desde <caja> Cajero/a <usuario> Fecha <apertura>".
                    // " A la Cuenta <cierre>" is added only when a closing date was set.
                    hasta = "Desde " + Convert.ToString(rowcab["Caja"]) + " Cajero/a " + Convert.ToString(rowcab["Usuario"]) + " Fecha  " + Convert.ToString(rowcab["Apertura"]) + ((string.IsNullOrEmpty(Convert.ToString(rowcab["Cierre"])) ? "" : (" A la Cuenta " + Convert.ToString(rowcab["Cierre"]))).ToString());
                    // GetString relies on pnumeroasiento still being in the parameter list from
                    // the query above, since no clear happens in between. " Nro Asiento" is
                    // appended only when at least one entry line was found.
                    hasta += " Transferencia " + this.Environment.DB.GetString("SELECT REGLON_ from ASIENTOS WHERE NUMERO_ = @" + Parametros.pnumeroasiento) + ((Turno1.Rows.Count > 0) ? (" Nro Asiento " + Convert.ToString(nroAsiento)) : "");
                }

                Datos.TableName = "Empresa";

                // Logo is a byte array column holding Environment.Logo as is. The other two
                // columns use the text type named by Parametros.puntodatotexto.
                Datos.Columns.Add("Logo", typeof(byte[]));
                Datos.Columns.Add("RazonSocial", System.Type.GetType(Parametros.puntodatotexto));
                Datos.Columns.Add("Titulo", System.Type.GetType(Parametros.puntodatotexto));

                DataRow rowd = Datos.NewRow();
                rowd["Logo"] = this.Environment.Logo;
                rowd["RazonSocial"] = this.Environment.Empresa.NOMBRE_;
                rowd["Titulo"] = hasta;

                Datos.Rows.Add(rowd);
            }
            catch (Exception e)
            {
                throw new Exception(Errores.eNoSonDatosCorrectos, e);
            }

            // These run only when the try block completed. A DataTable can belong to one DataSet
            // at a time, so Turno1 is now owned by ds.
            ds.Tables.Add(Turno1);
            ds.Tables.Add(Datos);
            return ds;
        }

        /// <summary>
        /// Returns the cash movements of one shift, each with its accounting entry header and line.
        /// ORD_ is the line's REF, or REGLON_ when REF is null, and is the sort key. TIPO_MOV is
        /// 'EGRESO DE CAJA' for a negative STD_ and 'INGRESO DE CAJA' otherwise. ORIGEN_ 0, 1 and 2
        /// map to VARIOS, REMITOS and FACTURAS, and any other value maps to an empty string.
        /// </summary>
        public DataTable ConsultarMovEfectivoPorTurno(int nroTurno, bool reales = false, bool presup = false)
        {
            DataTable dt;
            string s;
            try
            {
                this.Environment.DB.ClearAllParameters();
                this.Environment.DB.AddParameter(Parametros.pmnromov, nroTurno);

                // Both joins are LEFT, so a movement without an entry still appears, with null
                // entry columns.
                s = "SELECT CASE WHEN MD.REF IS NULL THEN MD.REGLON_ ELSE MD.REF END ORD_,M.NROMOV_, A.FECUSU_ FECHA_, A.HORUSU_ HORA_, A.USUARIO_, A.REGLON_ REF_, M.IMPORTE_, M.DEBE_, M.DIVISA_, M.COTIZACION_, M.INTERNO_ SECUENCIA_, '' DESC_TIPO_ , CASE WHEN M.STD_<0 THEN 'EGRESO DE CAJA' ELSE 'INGRESO DE CAJA' END TIPO_MOV"
                    + Parametros.enter + ", A.ORIGEN_, CASE WHEN A.ORIGEN_ = 0 THEN 'VARIOS' WHEN A.ORIGEN_ = 1 THEN 'REMITOS' WHEN A.ORIGEN_ = 2 THEN 'FACTURAS' ELSE '' END ORIGEN_DESC"
                    + Parametros.enter + " FROM MOVCAJAS M LEFT JOIN ASIENTOS A ON M.ASIENT_ = A.NUMERO_"
                    + Parametros.enter + " LEFT JOIN DETASIENTOS MD ON M.ASIENT_=MD.NUMERO_ AND M.REGLON_=MD.REGLON_ WHERE ";

                // Only reales restricts TPMOV_ to the two real codes, and only presup restricts it
                // to the two budget codes. Both or neither add no filter. Each fragment ends in
                // "AND " so the shift condition that follows completes the WHERE clause.
                s += reales && !presup ? "M.TPMOV_ IN ('" + Parametros.cajarealxa + "','" + Parametros.cajarealxf + "') AND " : string.Empty;
                s += presup && !reales ? "M.TPMOV_ IN ('" + Parametros.cajapresupxa + "','" + Parametros.cajapresupxf + "') AND " : string.Empty;

                s += " M.NROMOV_ = @" + Parametros.pmnromov
                        + Parametros.enter + " ORDER BY ORD_ ";

                dt = Environment.Query(s);
            }
            catch (Exception e)
            {
                throw new Exception(Errores.eConsultarMovCajasPorTurno, e);
            }

            return dt;
        }

        /// <summary>
        /// Returns the card coupons (MOVTARJETAS) of one shift. VALOR_ is ABS(IMPORTE_), so it is
        /// positive in either direction. With both flags or neither, ORD_ is REGLON_ and no MEDIO_
        /// filter applies. With exactly one flag, ORD_ is POSNET_ and NROCUPON_ joined by a space,
        /// for example POSNET_ 3 and coupon '0045' give '3 0045'. MEDIO_ is then limited to the
        /// real or the budget codes.
        /// </summary>
        public DataTable ConsultarMovCuponesPorTurno(int nroTurno, bool reales = false, bool presup = false)
        {
            DataTable dt;
            string s;
            try
            {
                this.Environment.DB.ClearAllParameters();
                this.Environment.DB.AddParameter(Parametros.pmnromov, nroTurno);

                if ((!reales && !presup) || (reales && presup) )
                {
                    s = "SELECT REGLON_ ORD_,CASE WHEN A.ORIGEN_='0' THEN 'MOV VARIOS' WHEN A.ORIGEN_='1' THEN 'FACTURAR' WHEN A.ORIGEN_='2' THEN 'FACTURAR' ELSE 'SIN REFERENCIA' END DETAL_, ASIENTO_ REF_, FECHA_ EMISION_, LOTE_ NUMERO_, NUMINT_ SECUENCIA_, T.DIAS_ VENCI_, ABS(IMPORTE_) VALOR_, P.VTO_ VENCIMIENTO_ "
                                + "FROM MOVTARJETAS P "
                                + "LEFT JOIN TARJETAS T ON P.TARJETA_=T.CODIGO_ "
                                + "LEFT JOIN ASIENTOS A ON P.ASIENTO_=A.NUMERO_ "
                                + "WHERE MOVCAJA_=@" + Parametros.pmnromov
                                + " ORDER BY REGLON_";
                }
                else {
                    // This branch still sorts by REGLON_, so the composed ORD_ is a display value,
                    // not the row order.
                    s = "SELECT CAST(P.POSNET_ AS NVARCHAR(2))+' '+P.NROCUPON_ ORD_,CASE WHEN A.ORIGEN_=0 THEN 'MOV VARIOS' WHEN A.ORIGEN_=1 THEN 'FACTURAR' WHEN A.ORIGEN_=2 THEN 'FACTURAR' ELSE "
                            + "'SIN REFERENCIA' END DETAL_, ASIENTO_ REF_, FECHA_ EMISION_, LOTE_ NUMERO_, NUMINT_ SECUENCIA_, T.DIAS_ VENCI_, ABS(IMPORTE_) VALOR_, P.VTO_ VENCIMIENTO_" 
                            +Parametros.enter
                            +"FROM MOVTARJETAS P "
                            +"LEFT JOIN TARJETAS T ON P.TARJETA_=T.CODIGO_ "
                            +"LEFT JOIN ASIENTOS A ON P.ASIENTO_=A.NUMERO_ "
                            +"WHERE MOVCAJA_=@" + Parametros.pmnromov + " "
                            +(reales ? "AND MEDIO_ IN ('" + Parametros.cajarealxa + "', '" + Parametros.cajarealxf + "')" : "AND MEDIO_ IN ('" + Parametros.cajapresupxa + "', '" + Parametros.cajapresupxf + "')")
                            + Parametros.enter + "ORDER BY REGLON_";
                }

                dt = Environment.Query(s);
            }
            catch (Exception e)
            {
                throw new Exception(Errores.eConsultarMovCajasPorTurno, e);
            }

            return dt;
        }

        public DataTable ConsultarMovChequesPorTurno(int nroTurno, bool reales = false, bool presup = false)
        {
            DataTable dt;
            string s;
            try
            {
                this.Environment.DB.ClearAllParameters();
                this.Environment.DB.AddParameter(Parametros.pmnromov, nroTurno);

                s = "SELECT CONCAT(REGLON_," + Parametros.comilla + "CHE"+Parametros.comilla+",CH.NUMEROCHEQUE_) ORD_ ,P.BANCO_ COD_ORD_, isnull(B.NOMBRE_, 'SIN CUENTA') ORD_, NUMEROCHEQUE_ NRO, FECEMIS_ FECHA_, FECHDIF_ VTO, IMPORTE_, IMPORTEEXT_ IMPORTE_EXTRANJERO, STA_ TIPO, NUMINT_ SECUENCIA "
                            + Parametros.enter + "FROM MOVCHEQUES3 P LEFT JOIN CHEQUES3 CH ON P.NUMINT_ = CH.INTERNO_ LEFT JOIN BANCOS B ON P.BANCO_ = B.NUMERO_ WHERE MOVCAJA_ = @" + Parametros.pmnromov;

                s += reales && !presup ? " AND STA_ IN ('" + Parametros.cajarealxa + "','" + Parametros.cajarealxf + "')" : string.Empty;
                s += presup && !reales ? " AND STA_ IN ('" + Parametros.cajapresupxa + "','" + Parametros.cajapresupxf + "')" : string.Empty;

                dt = Environment.Query(s);
            }
            catch (Exception e)
            {
                throw new Exception(Errores.eConsultarMovCajasPorTurno, e);
            }

            return dt;
        }

        /// <summary>
        /// Checks access to the account cuenta using its BALANCE_ value. With no CAJAS row, the
        /// result stays true and nroMov is left untouched. A BALANCE_ equal to Parametros.SI
        /// returns true at once. Otherwise a permission query decides. Its first row's pmnromov
        /// column is written to nroMov, and the result is true only when that number is above 0.
        /// </summary>
        public bool TienePermisoCaja(string cuenta, ref Int32 nroMov)
        {
            Boolean r = true;
            try
            {
                this.Environment.DB.ClearAllParameters();
                this.Environment.DB.AddParameter(Parametros.pcuenta, cuenta);
                DataTable dtcaj = this.Environment.Query("SELECT BALANCE_ CUENTA FROM CAJAS WHERE NUMERO_ = @" + Parametros.pcuenta);
                if (dtcaj.Rows.Count > 0)
                {
                    r = false;
                    string sbalance = Convert.ToString(dtcaj.Rows[0][Parametros.cuenta]);
                    if (sbalance == Parametros.SI)
                    {
                        return true;
                    }
                    else
                    {
                        string ssbalance = "CAJA";
                        // The permission menu key is "CAJA" followed by the last five characters
                        // of BALANCE_, left-padded with zeros. For example, BALANCE_ "12" gives
                        // "CAJA00012", and LEFT(MENU_,9) is compared against it.
                        ssbalance += FuncionesComunes.Right("0000000" + Convert.ToString(sbalance), 5);
                        this.Environment.DB.ClearAllParameters();
                        this.Environment.DB.AddParameter(Parametros.pmenu, ssbalance);
                        // For a user whose ESROOT_ is false, an EXISTS condition is added. It
                        // requires a PERMISOSPNU row for this user with module '2000', the padded
                        // menu key in the first nine characters of MENU_, and aspect INFORME. Root
                        // users get the base text without that condition.
                        string querypermisos = Parametros.SELECT + sbalance + Parametros.ASTERISCO + (this.Environment.Usuario.ESROOT_ == false ? (Parametros.CLOSEAPRE + @" EXISTS(SELECT TOP 1 USUARIO_ FROM " + Parametros.PERMISOSPNU + @" WHERE USUARIO_ = "
                                        + this.Environment.Usuario.NUMERO_ + " AND PROYECTO_ = " + Parametros.puntodato + @" AND MODULO_ LIKE '2000'  AND LEFT(MENU_,9) = @" + Parametros.pmenu
                                        + @" AND TASPECTO_ = " + Parametros.comilla + Parametros.INFORME + Parametros.comilla + Parametros.CLOSECIERRE) : string.Empty);
                        DataTable dt = this.Environment.Query(querypermisos);
                        if (dt.Rows.Count > 0)
                        {
                            // nroMov is overwritten whenever a row comes back, including with 0 or
                            // a negative value when the result is false.
                            nroMov = dt.Rows[0][Parametros.pmnromov].NNInt32();
                            if (nroMov > 0)
                                r = true;
                            else
                                r = false;
                        }
                        else
                        {
                            r = false;
                        }
                    }
                }
            }
            catch (Exception e)
            {
                throw new Exception(Errores.tPermisoCaja, e);
            }

            return r;
        }

        public Boolean TienePermisoCaja(int nroCaja, int nroUsuario = 0)
        {
            string sCuenta = "CAJA" + nroCaja.ToString("0000000");
            if (nroUsuario == 0)
                nroUsuario = Environment.Usuario.NUMERO_;
            try
            {
                
                this.Environment.DB.ClearAllParameters();
                this.Environment.DB.AddParameter(Parametros.pusuario, nroUsuario);
                this.Environment.DB.AddParameter(Parametros.pmenu, sCuenta);
                return (this.Environment.GetNumber(@"SELECT COUNT(USUARIO_) FROM PERMISOSPNU
                                    WHERE USUARIO_ = @usuario AND PROYECTO_ = 'TESORERIA'
                                        AND TASPECTO_ = 'INFORME' AND MENU_ = @menu") > 0);            
              
            }
            catch (Exception e)
            {
                throw new Exception(Errores.eConsultarProceso, e);
            }            
        }

        /// <summary>
        /// Builds the rows of a transfer entry from four source tables and appends them in a fixed
        /// order: destination accounts, cash, cheques, then coupons. InsertAt at Rows.Count adds
        /// each row at the end. Destination and cash rows take the side from the sign of ticsolsol
        /// and the amount from the absolute value of tinintsol. Rows with ticsolsol 0 are skipped.
        /// Cheque and coupon rows are included only when ticenlaz is non-zero.
        /// </summary>
        public DataTable CrearDetAsiTraspaso(DataTable dtCtasDestino, DataTable dtEfectivo, DataTable dtCheques, DataTable dtCupones)
        {
            Boolean hayAsiento = false;
            DataTable dtTraspasos = this.CrearDataTableTraspasos();
            DataRow dr;
            try
            {
                //Primero hago el cuaderno de con Cuentas destino
                if (dtCtasDestino != null)
                {
                    foreach (DataRow row in dtCtasDestino.Rows)
                    {
                        if (row[Parametros.ticsolsol].NNDecimal() != 0)
                        {
                            dr = dtTraspasos.NewRow();
                            dr[Parametros.total02] = row[Parametros.total02];
                            dr[Parametros.ti02mon] = row[Parametros.ti02mon];
                            // A positive destination amount goes to tissolsol and a negative one
                            // to tssolsol. For example, ticsolsol 500 with tinintsol 500 gives
                            // tissolsol 500 and tssolsol 0.
                            if (row[Parametros.ticsolsol].NNDecimal() > 0)
                            {
                                dr[Parametros.tissolsol] = Math.Abs(row[Parametros.tinintsol].NNDecimal());
                                dr[Parametros.tssolsol] = 0;
                            }
                            else
                            {
                                dr[Parametros.tssolsol] = Math.Abs(row[Parametros.tinintsol].NNDecimal());
                                dr[Parametros.tissolsol] = 0;
                            }
                            dr[Parametros.textsol] = 1;
                            dr[Parametros.idesdol] = 1;
                            dr[Parametros.pcaja] = "H";
                            dr[Parametros.tbimsol] = 0;
                            dr[Parametros.tissolimp] = 0;
                            dr[Parametros.tissolcuot] = 1;
                            dr[Parametros.tissolit] = row[Parametros.tissolit];
                            dtTraspasos.Rows.InsertAt(dr, dtTraspasos.Rows.Count);
                            hayAsiento = true;
                        }
                    }
                }
                // Cash rows are added only when at least one destination row was added, so a
                // transfer with no destination amount produces no cash lines. dtEfectivo must be
                // non-null whenever dtCtasDestino yields a row.
                if (hayAsiento) //con efectivo
                {
                    foreach (DataRow row in dtEfectivo.Rows)
                    {
                        if (row[Parametros.ticsolsol].NNDecimal() != 0)
                        {
                            dr = dtTraspasos.NewRow();

                            dr[Parametros.total02] = row[Parametros.total02];
                            dr[Parametros.ti02mon] = row[Parametros.ti02mon];
                            // The side is the reverse of the destination rows, so a cash row with
                            // ticsolsol 500 puts 500 in tssolsol and balances the destination row.
                            if (row[Parametros.ticsolsol].NNDecimal() > 0)
                            {
                                dr[Parametros.tssolsol] = Math.Abs(row[Parametros.tinintsol].NNDecimal());
                                dr[Parametros.tissolsol] = 0;
                            }
                            else
                            {
                                dr[Parametros.tissolsol] = Math.Abs(row[Parametros.tinintsol].NNDecimal());
                                dr[Parametros.tssolsol] = 0;
                            }
                            dr[Parametros.textsol] = 1;
                            dr[Parametros.idesdol] = 1;
                            dr[Parametros.pcaja] = "H";
                            dr[Parametros.tbimsol] = 0;
                            dr[Parametros.tissolimp] = 0;
                            dr[Parametros.tissolcuot] = 1;
                            dr[Parametros.tissolit] = row[Parametros.tissolit];
                            dtTraspasos.Rows.InsertAt(dr, dtTraspasos.Rows.Count);
                        }
                    }
                }
                if (dtCheques != null && dtCheques.Rows.Count>0) // con cheques
                {
                    foreach (DataRow row in dtCheques.Rows)
                    {
                        // Each linked cheque produces two rows. The first fills the booking
                        // columns with the amount in tissolsol and type 2. The second fills the
                        // counterpart columns with the same amount in tisolapo. Both descriptions
                        // are bank name, account and account type, cut to 200 characters.
                        if (row[Parametros.ticenlaz].NNInt16() != 0)
                        {
                            dr = dtTraspasos.NewRow();
                            dr[Parametros.total02] = row[Parametros.total02];
                            dr[Parametros.ti02mon] = FuncionesComunes.Left(row[Parametros.banconombre].NNString() + Parametros.espacio + row[Parametros.bancocuenta].NNString() + Parametros.comaespacio + row[Parametros.bancotipocta].NNString(), 200);
                            dr[Parametros.tssolsol] = 0;
                            dr[Parametros.tissolsol] = row[Parametros.tinintsol];
                            dr[Parametros.textsol] = 1;
                            dr[Parametros.idesdol] = 2;
                            dr[Parametros.pcaja] = Parametros.Electronico;
                            dr[Parametros.tbimsol] = row[Parametros.tbimsol];
                            dr[Parametros.tissolimp] = row[Parametros.tissolimp];
                            dr[Parametros.tissolit] = 0;
                            dr[Parametros.tissolcuot] = 0;
                            dtTraspasos.Rows.InsertAt(dr, dtTraspasos.Rows.Count);

                            dr = dtTraspasos.NewRow();
                            // Counterpart columns such as totalapo are created in
                            // CrearDataTableTraspasos together with the booking columns.
                            dr[Parametros.totalapo] = row[Parametros.total02];
                            dr[Parametros.tssolapo] = FuncionesComunes.Left(row[Parametros.banconombre].NNString() + Parametros.espacio + row[Parametros.bancocuenta].NNString() + Parametros.comaespacio + row[Parametros.bancotipocta].NNString(), 200);
                            dr[Parametros.tisolapo] = row[Parametros.tinintsol];
                            dr[Parametros.totalsap] = 0;
                            dr[Parametros.tcontapot] = 1;
                            dr[Parametros.totalapost] = 2;
                            dr[Parametros.ti03pot] = Parametros.Electronico;
                            dr[Parametros.tbimapo] = row[Parametros.tbimsol];
                            dr[Parametros.timpapo] = row[Parametros.tissolimp];
                            dr[Parametros.tcuotapo] = 0;
                            dr[Parametros.titapo] = 0;
                            dtTraspasos.Rows.InsertAt(dr, dtTraspasos.Rows.Count);
                        }
                    }
                }
                if (dtCupones != null && dtCupones.Rows.Count > 0) // con tarjetas
                {
                    foreach (DataRow row in dtCupones.Rows)
                    {
                        // Each linked coupon produces two counterpart-column rows of type 3. The
                        // first takes totalapo from the source and puts the amount in totalsap.
                        // The second takes total02 and puts the amount in tisolapo. The
                        // description still reads its account type from the bancotipocta column.
                        if (row[Parametros.ticenlaz].NNInt16() != 0)
                        {
                            dr = dtTraspasos.NewRow();
                            dr[Parametros.totalapo] = row[Parametros.totalapo];
                            dr[Parametros.tssolapo] = FuncionesComunes.Left(row[Parametros.tarjetanombre].NNString() + Parametros.espacio + row[Parametros.tarjetanroc].NNString() + Parametros.comaespacio + row[Parametros.bancotipocta].NNString(), 200);
                            dr[Parametros.tisolapo] = 0;
                            dr[Parametros.totalsap] = row[Parametros.tinintsol];
                            dr[Parametros.tcontapot] = 1;
                            dr[Parametros.totalapost] = 3;
                            dr[Parametros.ti03pot] = Parametros.Transferencia;
                            dr[Parametros.tbimapo] = row[Parametros.tbimsol];
                            dr[Parametros.timpapo] = row[Parametros.tissolimp];
                            dr[Parametros.tcuotapo] = 0;
                            dr[Parametros.titapo] = 0;
                            dtTraspasos.Rows.InsertAt(dr, dtTraspasos.Rows.Count);

                            dr = dtTraspasos.NewRow();
                            dr[Parametros.totalapo] = row[Parametros.total02];
                            dr[Parametros.tssolapo] = FuncionesComunes.Left(row[Parametros.tarjetanombre].NNString() + Parametros.espacio + row[Parametros.tarjetanroc].NNString() + Parametros.comaespacio + row[Parametros.bancotipocta].NNString(), 200);
                            dr[Parametros.tisolapo] = row[Parametros.tinintsol];
                            dr[Parametros.totalsap] = 0;
                            dr[Parametros.tcontapot] = 1;
                            dr[Parametros.totalapost] = 3;
                            dr[Parametros.ti03pot] = Parametros.Transferencia;
                            dr[Parametros.tbimapo] = row[Parametros.tbimsol];
                            dr[Parametros.timpapo] = row[Parametros.tissolimp];
                            dr[Parametros.tcuotapo] = 0;
                            dr[Parametros.titapo] = 0;
                            dtTraspasos.Rows.InsertAt(dr, dtTraspasos.Rows.Count);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // This also catches a source table that lacks one of the columns read above, since
                // the DataRow indexer throws on an unknown column name.
                throw new Exception(Errores.eConsultarProceso, e);
            }

            return dtTraspasos;
        }

        /// <summary>
        /// Defines the transfer table schema. Column types are resolved by System.Type.GetType from
        /// type names in Parametros. Every column written in CrearDetAsiTraspaso must be declared
        /// here, or the assignment throws. Each row fills either the booking half or the
        /// counterpart half, and the other half stays DBNull.
        /// </summary>
        private DataTable CrearDataTableTraspasos()
        {
            return new DataTable
            {
                Columns =
                {
                    {Parametros.total02, System.Type.GetType(Parametros.puntodatotexto)},
                    {Parametros.tissolsol, System.Type.GetType(Parametros.puntodatonumeric)},
                    {Parametros.tssolsol,System.Type.GetType(Parametros.puntodatonumeric)},
                    {Parametros.ti02mon,System.Type.GetType(Parametros.puntodatotexto)},
                    {Parametros.textsol,System.Type.GetType(Parametros.puntodato)},
                    {Parametros.tisolsol,System.Type.GetType(Parametros.puntodato)},
                    {Parametros.idesdol,System.Type.GetType(Parametros.puntodato)},
                    {Parametros.tbimsol,System.Type.GetType(Parametros.puntodato)},
                    {Parametros.tissolimp,System.Type.GetType(Parametros.puntodato)},
                    {Parametros.tissolcuot,System.Type.GetType(Parametros.puntodato)},
                    {Parametros.tissolit,System.Type.GetType(Parametros.puntodato)},
                    {Parametros.pcaja,System.Type.GetType(Parametros.puntodatotexto)},
                    {Parametros.totalapo,System.Type.GetType(Parametros.puntodatotexto)},
                    {Parametros.tssolapo,System.Type.GetType(Parametros.puntodatotexto)},
                    {Parametros.tisolapo,System.Type.GetType(Parametros.puntodatonumeric)},
                    {Parametros.totalsap,System.Type.GetType(Parametros.puntodatonumeric)},
                    {Parametros.tcontapot,System.Type.GetType(Parametros.puntodato)},
                    {Parametros.totalapost,System.Type.GetType(Parametros.puntodato)},
                    {Parametros.ti03pot,System.Type.GetType(Parametros.puntodatotexto)},
                    {Parametros.tbimapo,System.Type.GetType(Parametros.puntodato)},
                    {Parametros.timpapo,System.Type.GetType(Parametros.puntodato)},
                    {Parametros.tcuotapo,System.Type.GetType(Parametros.puntodato)},
                    {Parametros.titapo,System.Type.GetType(Parametros.puntodato)}
                }
            };
        }

        /// <summary>
        /// Returns the cash register number stored on the shift row given by nroTurno. The SQL text
        /// is assembled from Parametros fragments, with the pmnromov placeholder bound to nroTurno.
        /// </summary>
        public int ObtenerNroCajaDeTurno(int nroTurno)
        {
            string sql = Parametros.SELECT + Parametros.nrocaja + Parametros.FROM + Parametros.MOVCAJAS + Parametros.WHERE + Parametros.pmnromov + Parametros.IGUALch;
            try
            {
                this.Environment.DB.ClearAllParameters();
                this.Environment.DB.AddParameter(Parametros.pmnromov, nroTurno);
                return this.Environment.GetNumber(sql);
            }
            catch (Exception e)
            {
                throw new Exception(Errores.eConsultarProceso, e);
            }
        }

        /// <summary>
        /// Looks up a shift for cash register nroCaja. Without nroTurno, the query adds the
        /// not-closed condition. With nroTurno, it first checks that the shift exists and then adds
        /// the Ynrm condition. It returns null when the number found does not pass Validar. The
        /// catch replaces every failure, including the specific messages thrown here, with a bare
        /// eNoEncuentraCajaTurno that has no inner exception.
        /// </summary>
        public MOVCAJAS ConsultarTurnoAnterior(int nroCaja, int nroTurno = 0)
        {
            MOVCAJAS mov;
            try
            {
                CAJAS caj = new CAJAS(Environment);
                // NUMERO_ receives the number through NNInt16, so the register number is handled
                // as a 16-bit value.
                caj.NUMERO_ = nroCaja.NNInt16();

                if (!caj.Validar())
                {
                    throw new Exception(Errores.eNoEncuentraCajaTurno + nroCaja.ToString());
                }
                else
                {
                    if (nroTurno != 0)
                    {
                        // This object only proves the shift exists. mov is replaced by a new
                        // instance once the query has run.
                        mov = new MOVCAJAS(this.Environment);
                        mov.NROMOV_ = nroTurno;

                        if (!mov.Validar())
                        {
                            throw new Exception(Errores.eNoEncuentraCajaTurno + nroTurno.ToString());
                        }
                    }

                    string sql = Parametros.SELECTOPEN + Parametros.NROMOV + Parametros.FROM + Parametros.MOVCAJAS + Parametros.WHERE + Parametros.SELCAJA;
                    sql += nroTurno == 0 ? Parametros.Y + Parametros.NOTCIERRE : Parametros.EMPTY;
                    sql += nroTurno != 0 ? Parametros.Ynrm : Parametros.EMPTY;
                    sql += Parametros.ORDERNROMOV + Parametros.CLOSE;

                    this.Environment.DB.ClearAllParameters();
                    this.Environment.DB.AddParameter(Parametros.pnrocaja, nroCaja);
                    this.Environment.DB.AddParameter(Parametros.pnroturno, nroTurno);
                    mov = new MOVCAJAS(this.Environment);
                    // Validar is what tells whether GetNumber produced an existing shift number. A
                    // number that fails it yields null instead of an exception.
                    mov.NROMOV_ = this.Environment.GetNumber(sql);

                    if (!mov.Validar())
                    {
                        mov = null;
                    }
                }
            }
            catch (Exception)
            {

                throw new Exception(Errores.eNoEncuentraCajaTurno);
            }
            return mov;
        }

        /// <summary>
        /// Reverses a cheque deposit identified by its internal number. The movement must exist
        /// exactly once and have entsal 2; otherwise it throws before any transaction starts.
        /// Inside one transaction it deletes the cheque movement, then any matching bank movement,
        /// then the entry line. It then either updates the entry from what remains or deletes the
        /// whole entry. It returns true only after a successful commit, and any failure rolls back.
        /// </summary>
        public Boolean GrabarAnulacionDeposito(int num)
        {
            Boolean r = false;
            string s = Parametros.EMPTY;
            try
            {
                // num is written into the SQL as its integer text rather than bound as a
                // parameter.
                string sql = Parametros.SELECTd + Parametros.NROTURNO + Parametros.COMAB + Parametros.ASIENT + Parametros.WHEREINT + num.ToString();
                DataTable dt = Environment.Query(sql);
                if (dt.Rows.Count != 1)
                {
                    throw new Exception(Errores.eMovChequesNoEncontrado);
                }
                if (dt.Rows[0][Parametros.entsal].NNInt32() != 2)
                {
                    throw new Exception(Errores.eTipoDeMovNoValido);
                }
                this.Environment.DB.InicioTransaccion();

                MOVCHEQUES3 cheMovor = new MOVCHEQUES3(Environment);
                cheMovor.NUMINT_ = num;
                // The movement's key is NUMINT_ plus ASIENT_, and ASIENT_ comes from the NROTURNO
                // column of the lookup row.
                cheMovor.ASIENT_ = dt.Rows[0]["NROTURNO"].NNInt32();
                cheMovor.Validar();
                // Eliminar reports a failure through s, which is appended to eCajaNoBorrada. The
                // thrown exception triggers the rollback in the catch.
                if (!cheMovor.Eliminar(Parametros.puntodato, false, ref s))
                {
                    throw new Exception(Errores.eCajaNoBorrada + s);
                }

                MOVBANCOS movbanco = new MOVBANCOS(Environment);
                // The bank movement is found through the same entry and line as the cheque
                // movement. The REGLON_ used here is the value held by cheMovor after Validar.
                sql = Parametros.SELECTmovb + cheMovor.ASIENT_.ToString() + Parametros.Yymvb + cheMovor.REGLON_.ToString();

                DataTable dtm = Environment.Query(sql);
                // When no bank movement matches, this step is skipped and the reversal continues.
                if (dtm.Rows.Count > 0)
                {
                    movbanco.NUMERO_ = dtm.Rows[0][Parametros.nrocta].NNInt16();
                    movbanco.ASIENT_ = cheMovor.ASIENT_;
                    movbanco.REGLON_ = cheMovor.REGLON_;
                    movbanco.Validar();
                    if (!movbanco.Eliminar(Parametros.puntodato, false, ref s))
                    {
                        throw new Exception(Errores.eCajaNoBorrada + s);
                    }
                }

                ASIENTOS asiento = new ASIENTOS(Environment);
                DETASIENTOS detalle = new DETASIENTOS(Environment);
                detalle.NUMERO_ = cheMovor.ASIENT_;
                detalle.REGLON_ = cheMovor.REGLON_;
                detalle.Validar();

                // The line is deleted before the remainder query, so the query sees the entry
                // without it.
                if (!detalle.Eliminar(Parametros.puntodato, false, ref s))
                {
                    throw new Exception(Errores.eCajaNoBorrada + s);
                }

                sql = Parametros.SELECTrmda + detalle.NUMERO_.ToString() + Parametros.ANDREG;
                DataTable dtda = Environment.Query(sql);
                // The remainder query must return a row. With none, indexing throws and the whole
                // reversal is rolled back.
                Int32 refD = dtda.Rows[0][Parametros.paramda].NNInt32();
                decimal nuevo = dtda.Rows[0][Parametros.tisolsol].NNDecimal();
                // A positive paramda keeps the entry and updates it with the value read into
                // nuevo, passed as the cdraasiOK parameter. Otherwise, the remaining lines are
                // deleted with the DELETE text given to Eliminar, and then the header itself.
                if (refD > 0)
                {
                    Environment.AddParameter(Parametros.cdraasiOK, nuevo);
                    sql = Parametros.UPDATEAsiento + detalle.NUMERO_.ToString() + Parametros.WHERERAs;
                    if (!Environment.EjecutarQuery(sql))
                    {
                        throw new Exception(Errores.eErrorAuto);
                    }
                }
                else
                {
                    if (!detalle.Eliminar(Parametros.DELETEFROMDTAss + detalle.NUMERO_.ToString(), false, ref s))
                    {
                        throw new Exception(Errores.eCajaNoBorrada + s);
                    }
                    asiento.NUMERO_ = detalle.NUMERO_;
                    asiento.Validar();
                    if (!asiento.Eliminar(Parametros.puntodato, false, ref s))
                    {
                        throw new Exception(Errores.eCajaNoBorrada + s);
                    }
                }

                // The commit runs, and r becomes true, only while a transaction is still active.
                if (this.Environment.DB.HayTransaccionActiva())
                {
                    this.Environment.DB.FinTransaccion();
                    r = true;
                }
            }
            catch (Exception e)
            {
                // The rollback runs only when a transaction is active. A failure in the checks
                // before InicioTransaccion is still wrapped in eConfiguracionNoPosible.
                if (this.Environment.DB.HayTransaccionActiva())
                {
                    this.Environment.DB.RollbackTransaccion();
                }
                throw new Exception(Errores.eConfiguracionNoPosible, e);
            }
            return r;
        }
    }
}
