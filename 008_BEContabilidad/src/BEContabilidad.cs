using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Threading.Tasks;

using SylaVel;
using SylaVel.ModelObjects;

using DColection = System.Collections.Generic.Dictionary<string, object>;
using E = Comunes.FuncionesComunes;

namespace BE_Contabilidad
{
    /// <summary>
    /// Holds one Environment and one lazily created CurrentEntry, so the instance is stateful: two
    /// operations run on the same instance share the header object and the parameter and
    /// transaction state of Environment.DB.
    /// </summary>
    public class BEContabilidad
    {
        /// <summary>
        /// Context given to the constructor. Its DB member carries the parameters and the
        /// transaction used by every method, and its Usuario supplies DEPOSI_, NUMERO_, NOMBRE_ and
        /// ESROOT_ for defaults and for the root filters in the queries.
        /// </summary>
        public Entorno Environment;
        /// <summary>
        /// Backing field of CurrentEntry. It stays null until CurrentEntry is first read or a
        /// caller assigns a header.
        /// </summary>
        private ASIENTOS Asi_;

        /// <summary>
        /// Only stores the context. No query runs here, and CurrentEntry is created on first
        /// access.
        /// </summary>
        public BEContabilidad(Entorno valEN)
        {
            Environment = valEN;
        }
        /// <summary>
        /// Created on first read with the current Environment and then reused, so values left by
        /// one call (NUMERO_, CONCEP_, TIPO_, FECHA_, UNINEG_) are still there for the next.
        /// Assigning an ASIENTOS replaces it. Assigning null makes the next read build a fresh one.
        /// </summary>
        public ASIENTOS CurrentEntry { get { if (Asi_ == null) Asi_ = new ASIENTOS(Environment); return Asi_; } set => Asi_ = value; }
        /// <summary>
        /// Consulta de plan de cuentas
        /// </summary>
        /// <param name="filtro"></param>
        /// <returns></returns>
        public DataTable ConsultarPlanCuentas(string filtro = "")
        {
            try
            {
                // With a non-empty filtro, an account matches when its code starts with the text
                // or its description contains it anywhere. Example: filtro 11 returns accounts
                // whose CUENTA_ begins with 11 plus any whose DESCRI_ contains 11. Both sides of
                // the OR use the single @FILTRO parameter.
                string strQ = "(PLANCUENTAS.CUENTA_ LIKE @FILTRO + '%' OR PLANCUENTAS.DESCRI_ LIKE '%' + @FILTRO + '%')";
                // 'Where 1 = 1' lets the optional condition be appended with ' And ' without
                // special cases. The left join keeps accounts that have no CCTIPOIVA row; their
                // IVADESCRI_ comes back null. Results are ordered by account code.
                string strSel = "Select PLANCUENTAS.*, CCTIPOIVA.DESCRI_ AS IVADESCRI_ From PLANCUENTAS Left Join CCTIPOIVA On CCTIPOIVA.NUMERO_=PLANCUENTAS.TIPOIVA_ Where 1 = 1" + E.NNString(E.IIf(!string.IsNullOrEmpty(filtro), " And " + strQ, "")) + " Order By PLANCUENTAS.CUENTA_;";

                // Cleared first so that parameters left on the shared DB object by an earlier call
                // do not travel with this query. FILTRO is bound only when the clause that uses it
                // has been added.
                Environment.DB.ClearAllParameters();
                if (!string.IsNullOrEmpty(filtro))
                    Environment.DB.AddParameter("FILTRO", filtro);

                return Environment.Query(strSel);

            }
            catch (Exception ex)
            {
                // Any failure is wrapped with a fixed message, and the original is kept as
                // InnerException.
                throw new Exception("Error al consultar el Plan de cuentas", ex);
            }
        }
        /// <summary>
        /// Graba el plan de cuentas
        /// </summary>
        /// <returns></returns>
        public bool GrabarPlanCuenta(PLANCUENTAS Plan, string estado, short numCaj)
        {
            // estado selects the action and must be exactly 'New', 'Edit' or 'Delete' (the
            // comparison is case-sensitive). Any other value leaves ret false and ends in the
            // 'Error inesperado' exception further down, so nothing is committed.
            var ret = false;
            var strErr = "";

            // CTACAJA link between this account and cash box numCaj. It is built even for Delete
            // and for a non-cash Edit, where it only serves to find and remove an existing link.
            var ctaCaj = new CTACAJA(Environment);

            try
            {
                // All inserts, updates, deletions and the log call of one invocation run after
                // this point. The catch rolls back and rethrows, so the plan row and its link
                // change together or not at all.
                Environment.DB.InicioTransaccion();

                // The link always carries the account code and the box passed in, whatever the
                // action.
                ctaCaj.CTACAJ_ = Plan.CUENTA_;
                ctaCaj.CAJA_ = numCaj;

                // For a cash account the business unit is taken from the CAJAS row of the given
                // box before saving. This overrides any UNINEG_ the caller set on Plan. The
                // GetNumber result goes through E.NNInt16 into the short field.
                if (Plan.CUECAJ_)
                {
                    // Parameters are reset so that only CAJA_ is bound for this lookup.
                    Environment.DB.ClearAllParameters();
                    Environment.DB.AddParameter("CAJA_", numCaj);
                    var unineg = E.NNInt16(Environment.DB.GetNumber("SELECT UNINEG_ FROM CAJAS WHERE CAJA_ = @CAJA_"));
                    Plan.UNINEG_ = (short)unineg;
                }

                // New: the plan row is inserted first and then, for a cash account, the CTACAJA
                // link. A failure in either throws, and the catch undoes both.
                if (estado == "New")
                {
                    if (Plan.CUECAJ_)
                    {
                        if (!Plan.Agregar(false, ref strErr))
                            throw new Exception("Error grabando Plan de Cuentas" + strErr);

                        if (!ctaCaj.Agregar(false, ref strErr))
                            throw new Exception("Error grabando Cta-Caja. " + strErr);
                    }
                    else
                    {
                        if (!Plan.Agregar(false, ref strErr))
                            throw new Exception("Error grabando Plan de Cuentas" + strErr);
                    }

                    // Logged only after the writes succeeded. The account code appears in the text
                    // and is also passed as the last argument.
                    Environment.GrabarLog("PlanCuentas", "New Cta: " + E.Trim(Plan.CUENTA_) + ". " + Plan.DESCRI_, 0, Plan.CUENTA_);
                    ret = true;

                }
                else if (estado == "Edit")
                {
                    // Edit of a cash account: the plan row is updated, then the link is rebuilt,
                    // because the account may now belong to a different box.
                    if (Plan.CUECAJ_)
                    {
                        if (!Plan.Modificar("", ref strErr))
                            throw new Exception("Error modificando Plan de Cuentas: " + strErr);

                        // Added without clearing, so CAJA_ from the unit lookup above is still
                        // bound next to CTACAJ_. The query only uses @CTACAJ_.
                        Environment.DB.AddParameter("CTACAJ_", Plan.CUENTA_);
                        // Box currently linked to the account in CTACAJA. A result of 0 is treated
                        // as no existing link, and then nothing is deleted before the add.
                        var iCaja = Environment.DB.GetNumber("SELECT CAJA_ FROM CTACAJA WHERE CTACAJ_ = @CTACAJ_");
                        //Verifico si la ctaCaja anterior sigue existiendo o no
                        if (iCaja != 0)
                        {
                            //Si la caja original ya existia deberia eliminar la cuenta de CTACAJA
                            //porque se le pudo haber cambiado la caja de asocio
                            //Primero guardo la caja original para luego modificar el valor de la caja de asocio
                            var cajaOri = ctaCaj.CAJA_;

                            // The old link is removed by pointing ctaCaj briefly at the box found
                            // in the database. cajaOri then restores numCaj, so the Agregar below
                            // links the new box. Example: the account is linked to box 3 and
                            // edited with numCaj 5, so link (account, 3) is deleted and link
                            // (account, 5) is added.
                            ctaCaj.CAJA_ = E.NNInt16(iCaja);
                            if (!ctaCaj.Eliminar("", false, ref strErr))
                                throw new Exception("Error eliminando Cta-Caja" + strErr);

                            //Vuelvo el valor de la caja original en CTACAJA
                            ctaCaj.CAJA_ = cajaOri;

                        }

                        //Sea una cuenta de caja nueva o no, siempre hago el add para garantizar que la cuenta caja
                        //siempre quede asociada a una caja.
                        if (!ctaCaj.Agregar(false, ref strErr))
                            throw new Exception("Error grabando Cta-Caja" + strErr);

                    }
                    else
                    {
                        // Non-cash edit: after the plan update, only the link keyed by this
                        // account and the numCaj argument is looked up and removed.
                        if (!Plan.Modificar("", ref strErr))
                            throw new Exception("Error modificando Plan de Cuentas: " + strErr);

                        //Si antes era cuenta de caja hay que eliminar el registro de CTACAJ
                        if (ctaCaj.Validar())
                        {
                            if (!ctaCaj.Eliminar("", false, ref strErr))
                                throw new Exception("Error eliminando Cta-Caja" + strErr);
                        }
                    }

                    Environment.GrabarLog("PlanCuentas", "Edit Cta: " + E.Trim(Plan.CUENTA_) + ". " + Plan.DESCRI_, 0, Plan.CUENTA_);

                    ret = true;
                }
                else if (estado == "Delete")
                {
                    // Delete first confirms that the account exists. strErr is still empty here,
                    // so the message carries only the fixed text.
                    if (!Plan.Validar())
                        throw new Exception("Error. No se encontro Cuenta: " + strErr);

                    // The plan row is removed before the link. Both are inside the same
                    // transaction, so a failure when removing the link also undoes the plan
                    // deletion.
                    if (!Plan.Eliminar("", false, ref strErr))
                        throw new Exception("Error grabando Nro. de identificacion Fiscal" + strErr);


                    // The link is only looked for when CUECAJ_ is set on the Plan object as it
                    // stands after Validar.
                    if (Plan.CUECAJ_ && ctaCaj.Validar())
                    {
                        if (!ctaCaj.Eliminar("", false, ref strErr))
                            throw new Exception("Error eliminando Cta-Caja" + strErr);
                    }

                    Environment.GrabarLog("PlanCuentas", "Delete Cta: " + E.Trim(Plan.CUENTA_) + ". " + Plan.DESCRI_, 0, Plan.CUENTA_);
                    ret = true;
                }

                // Each recognised estado sets ret to true. Reaching the else means estado matched
                // none of them.
                if (ret)
                    Environment.DB.FinTransaccion();
                else
                    throw new Exception("Error inesperado");

            }
            catch (Exception ex)
            {
                // Undoes everything since InicioTransaccion. The same exception object is then
                // thrown again to the caller.
                Environment.DB.RollbackTransaccion();
                throw ex;
            }
            // Reached only after a commit, so the method either returns true or throws. It never
            // returns false.
            return ret;
        }
        /// <summary>
        /// Obtiene en donde esta utilizada la cuenta
        /// </summary>
        /// <param name="Cuenta"></param>
        /// <returns></returns>
        public string ObtenerUsoDeCta(string Cuenta)
        {
            // Builds an HTML list fragment with one <li> per table, or group of columns, that
            // references the account, including its row count. An empty string means none of the
            // checked columns uses the account. Example: 12 entry lines and one client give two
            // items, the first reading (12) asientos. CambiarYBorrar is the matching place that
            // rewrites such references.
            var strRet = "";
            try
            {
                // A single @CUENTA_ parameter serves every count below, including the ones that
                // compare several columns joined with OR.
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter("CUENTA_", Cuenta);

                var num = 0;

                // The counts are independent of each other. Their order only fixes the order of
                // the <li> items in the result.
                num = Environment.DB.GetNumber("SELECT COUNT(*) AS CANTIDAD FROM DETASIENTOS WHERE CUENTA_ = @CUENTA_");
                if (num > 0)
                    strRet = strRet + @"<li>Existen (" + num.ToString() + @") asientos contables que utilizan la cuenta seleccionada</li>";

                num = Environment.DB.GetNumber("SELECT COUNT(*) AS CANTIDAD FROM MOVBANCOS WHERE CUECOD_ = @CUENTA_");
                if (num > 0)
                    strRet = strRet + @"<li>Existen (" + num.ToString() + @") movimientos de bancos que utilizan la cuenta seleccionada</li>";

                num = Environment.DB.GetNumber("SELECT COUNT(*) AS CANTIDAD FROM CTASBANCOS WHERE CUECOD_ = @CUENTA_");
                if (num > 0)
                    strRet = strRet + @"<li>Existen (" + num.ToString() + @") cuentas de bancos que utilizan la cuenta seleccionada</li>";

                // An exercise row counts once even when the account appears in PATNET_, RESEJER_
                // and RESNORMAL_ at the same time, because the OR is evaluated per row.
                num = Environment.DB.GetNumber("SELECT COUNT(*) AS CANTIDAD FROM EJERCICIOS WHERE PATNET_ = @CUENTA_ or  RESEJER_ = @CUENTA_ or RESNORMAL_ = @CUENTA_");
                if (num > 0)
                    strRet = strRet + @"<li>Existen (" + num.ToString() + @") ejercicios contables que utilizan la cuenta seleccionada</li>";

                num = Environment.DB.GetNumber("SELECT COUNT(*) AS CANTIDAD FROM CONPROVEEDORES WHERE CUENTA_ = @CUENTA_");
                if (num > 0)
                    strRet = strRet + @"<li>Existen (" + num.ToString() + @") proveedores que utilizan la cuenta seleccionada</li>";

                num = Environment.DB.GetNumber("SELECT COUNT(*) AS CANTIDAD FROM CONCLIENTES WHERE CUENTA_ = @CUENTA_");
                if (num > 0)
                    strRet = strRet + @"<li>Existen (" + num.ToString() + @") clientes que utilizan la cuenta seleccionada</li>";

                num = Environment.DB.GetNumber("SELECT COUNT(*) AS CANTIDAD FROM EMPLEADOS WHERE CUENTA_ = @CUENTA_");
                if (num > 0)
                    strRet = strRet + @"<li>Existen (" + num.ToString() + @") empleados que utilizan la cuenta seleccionada</li>";

                num = Environment.DB.GetNumber("SELECT COUNT(*) AS CANTIDAD FROM PROVEEDPREC WHERE CUENTA_ = @CUENTA_");
                if (num > 0)
                    strRet = strRet + @"<li>Existen (" + num.ToString() + @") registros en la tabla de precios por proveedores que utilizan la cuenta seleccionada</li>";

                num = Environment.DB.GetNumber("SELECT COUNT(*) AS CANTIDAD FROM BIENESAFIJOS WHERE CUEACT_ = @CUENTA_");
                if (num > 0)
                    strRet = strRet + @"<li>Existen (" + num.ToString() + @") registros en la tabla de bienes a fijos que utilizan la cuenta seleccionada</li>";

                num = Environment.DB.GetNumber("SELECT COUNT(*) AS CANTIDAD FROM BIENXDEP WHERE CUEGASTO_ = @CUENTA_ or CUEACUMU_ = @CUENTA_");
                if (num > 0)
                    strRet = strRet + @"<li>Existen (" + num.ToString() + @") registros en la tabla de bienes x dep que utilizan la cuenta seleccionada</li>";

                num = Environment.DB.GetNumber("SELECT COUNT(*) AS CANTIDAD FROM BIENXTIPO WHERE CUEACT_ = @CUENTA_ or CUEGASTO_ = @CUENTA_");
                if (num > 0)
                    strRet = strRet + @"<li>Existen (" + num.ToString() + @") registros en la tabla de bienes x tipo que utilizan la cuenta seleccionada</li>";

                // A voucher counts once even if the account appears in several of its eight
                // account columns.
                num = Environment.DB.GetNumber("SELECT COUNT(*) AS CANTIDAD FROM COMPROBANTES WHERE CUEGTO_ = @CUENTA_ or CUEING_ = @CUENTA_ or CTAIMP1_ = @CUENTA_ or CTAIMP2_ = @CUENTA_ or CTAIMP3_ = @CUENTA_ or CTAIMP4_ = @CUENTA_ or CTAIMP5_ = @CUENTA_ or CTAIMP6_ = @CUENTA_");
                if (num > 0)
                    strRet = strRet + @"<li>Existen (" + num.ToString() + @") comprobantes que utilizan la cuenta seleccionada</li>";

                num = Environment.DB.GetNumber("SELECT COUNT(*) AS CANTIDAD FROM CAJAS WHERE CUECOD_ = @CUENTA_");
                if (num > 0)
                    strRet = strRet + @"<li>Existen (" + num.ToString() + @") cajas que utilizan la cuenta seleccionada</li>";

                num = Environment.DB.GetNumber("SELECT COUNT(*) AS CANTIDAD FROM IVA_OPCIONES WHERE CUENTA_ = @CUENTA_");
                if (num > 0)
                    strRet = strRet + @"<li>Existen (" + num.ToString() + @") registros en la tabla de iva opciones que utilizan la cuenta seleccionada</li>";

            }
            catch (Exception ex)
            {
                // Rethrown without added context. A failure in any count discards the partial
                // list.
                throw ex;
            }

            return strRet;
        }
        /// <summary>
        /// Reemplaza y Elimina la cuenta
        /// </summary>
        /// <param name="Cuenta"></param>
        /// <param name="CtaDes"></param>
        /// <returns></returns>
        public bool CambiarYBorrar(PLANCUENTAS Cuenta, string CtaDes = "100000000000")
        {
            // Moves every reference to the Cuenta account over to CtaDes, table by table, then
            // deletes the plan row, all in one transaction. The first Execute that returns false
            // throws, and the catch rolls back and rethrows. Either every listed reference moves
            // and the account is removed, or nothing changes. The method returns true or throws.
            var strErr = "";

            try
            {
                Environment.DB.InicioTransaccion();

                // @CUENTA_ is the old code and @CTANUE_ the replacement. Every statement below
                // reuses these two parameters.
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter("CUENTA_", Cuenta.CUENTA_);
                Environment.DB.AddParameter("CTANUE_", CtaDes);

                // Each Execute that returns false aborts the whole replacement with a
                // table-specific message.
                if (!Environment.DB.Execute("UPDATE DETASIENTOS SET CUENTA_ = @CTANUE_ WHERE CUENTA_ = @CUENTA_"))
                    throw new Exception("Error actualizando asientos: ");

                if (!Environment.DB.Execute("UPDATE MOVBANCOS SET CUECOD_ = @CTANUE_ WHERE CUECOD_ = @CUENTA_"))
                    throw new Exception("Error actualizando movimientos de banco:");

                if (!Environment.DB.Execute("UPDATE CTASBANCOS SET CUECOD_ = @CTANUE_ WHERE CUECOD_ = @CUENTA_"))
                    throw new Exception("Error actualizando cuentas de banco:");

                // The exercise columns are updated in separate statements, so each statement only
                // changes the column that held the old account.
                if (!Environment.DB.Execute("UPDATE EJERCICIOS SET PATNET_ = @CTANUE_ WHERE PATNET_ = @CUENTA_"))
                    throw new Exception("Error actualizando cuentas de ejercicio:");

                if (!Environment.DB.Execute("UPDATE EJERCICIOS SET RESEJER_ = @CTANUE_ WHERE RESEJER_ = @CUENTA_"))
                    throw new Exception("Error actualizando cuentas de ejercicio:");

                // RESNORMAL_ is rewritten only when the last four characters of CtaDes are not
                // 0000. With the default 100000000000 the suffix is 0000, so RESNORMAL_ keeps the
                // old code, while a CtaDes such as 110101001002 replaces it. A CtaDes shorter than
                // four characters makes Substring throw ArgumentOutOfRangeException, which rolls
                // everything back.
                if (CtaDes.Substring(CtaDes.Length - 4) != "0000" && !Environment.DB.Execute("UPDATE EJERCICIOS SET RESNORMAL_ = @CTANUE_ WHERE RESNORMAL_ = @CUENTA_"))
                    throw new Exception("Error actualizando cuentas de ejercicio:");

                if (!Environment.DB.Execute("UPDATE CONPROVEEDORES SET CUENTA_ = @CTANUE_ WHERE CUENTA_ = @CUENTA_"))
                    throw new Exception("Error actualizando proveedores:");

                if (!Environment.DB.Execute("UPDATE CONCLIENTES SET CUENTA_ = @CTANUE_ WHERE CUENTA_ = @CUENTA_"))
                    throw new Exception("Error actualizando clientes:");

                if (!Environment.DB.Execute("UPDATE EMPLEADOS SET CUENTA_ = @CTANUE_ WHERE CUENTA_ = @CUENTA_"))
                    throw new Exception("Error actualizando empleados:");

                if (!Environment.DB.Execute("UPDATE PROVEEDPREC SET CUENTA_ = @CTANUE_ WHERE CUENTA_ = @CUENTA_"))
                    throw new Exception("Error actualizando precio x provee:");

                if (!Environment.DB.Execute("UPDATE BIENESAFIJOS SET CUEACT_ = @CTANUE_ WHERE CUEACT_ = @CUENTA_"))
                    throw new Exception("Error actualizando bienes a fijos:");

                if (!Environment.DB.Execute("UPDATE BIENXDEP SET CUEGASTO_ = @CTANUE_ WHERE CUEGASTO_ = @CUENTA_"))
                    throw new Exception("Error actualizando bienes x dep:");

                if (!Environment.DB.Execute("UPDATE BIENXDEP SET CUEACUMU_ = @CTANUE_ WHERE CUEACUMU_ = @CUENTA_"))
                    throw new Exception("Error actualizando bienes x dep:");

                // The eight account columns of COMPROBANTES each get their own UPDATE. The column
                // names come from this fixed array and never from the arguments.
                foreach (var col in new[] { "CUEGTO_", "CUEING_", "CTAIMP1_", "CTAIMP2_", "CTAIMP3_", "CTAIMP4_", "CTAIMP5_", "CTAIMP6_" })
                    if (!Environment.DB.Execute("UPDATE COMPROBANTES SET " + col + " = @CTANUE_ WHERE " + col + " = @CUENTA_"))
                        throw new Exception("Error actualizando comprobantes:");

                if (!Environment.DB.Execute("UPDATE CAJAS SET CUECOD_ = @CTANUE_ WHERE CUECOD_ = @CUENTA_"))
                    throw new Exception("Error actualizando cajas:");

                if (!Environment.DB.Execute("UPDATE IVA_OPCIONES SET CUENTA_ = @CTANUE_ WHERE CUENTA_ = @CUENTA_"))
                    throw new Exception("Error actualizando iva opciones:");

                // The plan row is deleted last, after every listed table has been pointed at
                // CtaDes.
                if (!Cuenta.Eliminar("", false, ref strErr))
                    throw new Exception("Error al quitar la cuenta del plan de cuentas. ");

                // The log text records both the old code and the replacement.
                Environment.GrabarLog("PlanCuentas", "Cambio y Elimino Cta: " + Cuenta.CUENTA_ + " By " + CtaDes, 0, Cuenta.CUENTA_);

                // Committed only after the log call. True is the only value returned, and failures
                // arrive as exceptions.
                Environment.DB.FinTransaccion();

                return true;
            }
            catch (Exception ex)
            {
                Environment.DB.RollbackTransaccion();
                throw ex;
            }
        }
        /// <summary>
        /// Verifica si una cuenta es hoja
        /// </summary>
        /// <param name="cuenta"></param>
        /// <returns></returns>
        public bool EsCuentaImputable(string cuenta)
        {
            // Answers by use, not by position in the tree: true when at least one DETASIENTOS line
            // carries the account, otherwise false. Any database error is replaced by a new
            // exception, and the original is not kept.
            var ret = false;

            try
            {
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter("CUENTA_", cuenta);

                // COUNT(*) always returns one row, so an unused account yields 0 and therefore
                // false.
                ret = Environment.DB.GetNumber("SELECT COUNT (*) FROM DETASIENTOS WHERE CUENTA_ = @CUENTA_") > 0;

            }
            catch (Exception)
            {
                throw new Exception("Error inesperado al intentar verificar si la cuenta es hoja");
            }

            return ret;
        }
        /// <summary>
        /// Metodo que graba el Asiento Contable
        /// </summary>
        /// <param name="dtDet"></param>
        /// <returns></returns>
        public long GrabarAsiento(DataTable dtDet)
        {
            // Convenience overload. The error text goes into a local and is dropped, so the caller
            // only sees a 0 return on failure.
            var strErr = "";
            return GrabarAsiento(dtDet, ref strErr);
        }
        /// <summary>
        /// Metodo que graba el Asiento Contable
        /// </summary>
        /// <param name="dtDet"></param>
        /// <returns></returns>
        public long GrabarAsiento(DataTable dtDet, ref string strErr)
        {
            long intRet;
            // Records whether the caller already holds a transaction. If so, this method neither
            // starts, commits nor rolls back, and the caller must treat a 0 return as failure and
            // decide the outcome itself.
            var seTransaccion = Environment.DB.HayTransaccionActiva();

            try
            {
                if (!seTransaccion)
                    Environment.DB.InicioTransaccion();

                // The next ASIENTOS number is reserved before anything is written. The same number
                // becomes the header NUMERO_, the NUMERO_ of every DETASIENTOS line and the
                // ASIENT_ of each ASIXCAJA link, and it is the return value.
                var intCom = Environment.DB.Gen_ID("ASIENTOS", 1);
                if (intCom <= 0)
                    throw new Exception("No se pudo reservar un numero para el asiento.");

                // CurrentEntry is changed in place, so after the call it holds the new number and
                // every default filled in below.
                CurrentEntry.NUMERO_ = intCom;

                // Each default applies only while the field is still 0, so values set by the
                // caller win. Example: a header with TIPO_ 0 and ASINUM_ 0 ends with TIPO_ 1 and
                // ASINUM_ equal to the new NUMERO_.
                if (CurrentEntry.TIPO_ == 0)
                    CurrentEntry.TIPO_ = 1;

                // DEPOSI_ and ASIDEP_ both default to the user's DEPOSI_, RESPON_ defaults to the
                // user's NUMERO_, and UNINEG_ defaults to 1.
                if (CurrentEntry.DEPOSI_ == 0)
                    CurrentEntry.DEPOSI_ = Environment.Usuario.DEPOSI_;

                if (CurrentEntry.RESPON_ == 0)
                    CurrentEntry.RESPON_ = Environment.Usuario.NUMERO_;

                if (CurrentEntry.UNINEG_ == 0)
                    CurrentEntry.UNINEG_ = 1;

                if (CurrentEntry.ASIDEP_ == 0)
                    CurrentEntry.ASIDEP_ = Environment.Usuario.DEPOSI_;

                if (CurrentEntry.ASINUM_ == 0)
                    CurrentEntry.ASINUM_ = CurrentEntry.NUMERO_;

                // DateTime.FromBinary(0) equals default(DateTime), the value of a DateTime field
                // never set. Only an unset entry date is therefore replaced with the current local
                // time.
                if (CurrentEntry.FECING_ == DateTime.FromBinary(0))
                    CurrentEntry.FECING_ = DateTime.Now;

                // HORA_ is always overwritten with the current time of day, even when the caller
                // supplied FECING_.
                CurrentEntry.HORA_ = DateTime.Now.TimeOfDay;
                // The header is inserted before any of its lines.
                if (!CurrentEntry.Agregar(false, ref strErr))
                    throw new Exception("Error general al intentar grabar el asiento.-" + strErr);

                // One DETASIENTOS object is reused for every line. REGLON_ starts at 0 and is
                // incremented before each insert, so lines are numbered 1, 2, 3 in the order they
                // are read.
                var Det = new DETASIENTOS(Environment) { NUMERO_ = intCom, REGLON_ = 0 };

                decimal debeTotal = 0, haberTotal = 0;
                // An empty table is rejected only after the header insert. The exception reaches
                // the catch, which rolls back when this method owns the transaction.
                if (dtDet.Rows.Count == 0)
                    throw new Exception("Debe ingresar al menos una linea de asiento");

                // Type 2 rows are adjusted in the caller's DataTable before writing. A negative
                // MONTO copies its absolute value into _MONTO, and when MONTO is zero a negative
                // _MONTO copies its absolute value into MONTO. Example: MONTO 0 with _MONTO -30
                // becomes MONTO 30, so the loop below writes D 30. MONTO -50 sets _MONTO to 50,
                // but the loop still reads MONTO and writes H 50.
                if (CurrentEntry.TIPO_ == 2)
                {
                    foreach (DataRow dr in dtDet.Rows)
                    {
                        if (E.NNDouble(dr["MONTO"]) != 0)
                        {
                            if (E.NNDouble(dr["MONTO"]) < 0)
                                dr["_MONTO"] = Math.Abs(E.NNDouble(dr["MONTO"]));
                        }
                        else
                        {
                            if (E.NNDouble(dr["_MONTO"]) < 0)
                                dr["MONTO"] = Math.Abs(E.NNDouble(dr["_MONTO"]));
                        }
                    }

                    // The sort by REGLON_ is applied only for type 2. Other types are read in
                    // whatever order DefaultView already has, which is row order unless the caller
                    // set a sort.
                    dtDet.DefaultView.Sort = "REGLON_";
                }

                // Iterating DefaultView means that a RowFilter set by the caller hides rows from
                // the entry, while Rows.Count above still counts them.
                foreach (DataRowView drow in dtDet.DefaultView)
                {
                    Det.REGLON_ = E.NNInt16(Det.REGLON_ + 1);
                    Det.CUENTA_ = E.NNString(drow["CUENTA_"]);
                    Det.CENCOS_ = E.NNInt16(drow["CENCOS_"]);

                    // Side rule: a non-zero MONTO decides the line, positive being D and negative
                    // H, stored as an absolute value. Otherwise _MONTO decides with the sign
                    // reversed: positive gives H, and zero or negative gives D. Example: MONTO 0
                    // with _MONTO 80 gives H 80, and MONTO -20 gives H 20.
                    if (E.NNDouble(drow["MONTO"]) != 0)
                    {
                        Det.MONTO_ = Math.Abs(E.NNDecimal(drow["MONTO"]));
                        Det.TIPO_ = E.IIf(E.NNDecimal(drow["MONTO"]) > Decimal.Zero, "D", "H").ToString();
                    }
                    else
                    {
                        Det.MONTO_ = Math.Abs(E.NNDecimal(drow["_MONTO"]));
                        Det.TIPO_ = E.IIf(E.NNDecimal(drow["_MONTO"]) > Decimal.Zero, "H", "D").ToString();
                    }

                    Det.OBSERV_ = E.NNString(drow["OBSERV_"]);
                    Det.TASA_ = E.NNDecimal(drow["TASA_"]);

                    // A failed insert whose message mentions PK_DETASIENTOS is reported as a
                    // repeated key, both in strErr and in the exception text. Other failures keep
                    // the strErr filled by Agregar in the message.
                    if (!Det.Agregar(false, ref strErr))
                    {
                        if (strErr.Contains("PK_DETASIENTOS"))
                        {
                            strErr = "Clave de asiento repetida";
                            throw new Exception("Clave de asiento repetida");
                        }
                        else
                            throw new Exception("Error al grabar el detalle del asiento: " + strErr);
                    }

                    // Totals use the stored absolute amount and side, so they reflect exactly what
                    // was written.
                    if (Det.TIPO_ == "D")
                        debeTotal += Det.MONTO_;
                    else
                        haberTotal += Det.MONTO_;
                }

                // Both sides are rounded to two decimals before the comparison. Example: debits of
                // 100.004 and credits of 99.996 both round to 100.00 and pass.
                debeTotal = Math.Round(debeTotal,2);
                haberTotal = Math.Round(haberTotal, 2);


                // An unbalanced entry throws after all its lines were inserted. The rollback, when
                // this method owns the transaction, removes them.
                if (debeTotal != haberTotal)
                    throw new Exception("El asiento no balancea");

                // Links the entry to cash movements. When the table has an NROMOV_ column, one
                // ASIXCAJA row is inserted for each positive NROMOV_ that differs from the one
                // linked just before. Rows are read in Rows order, so only consecutive repeats
                // collapse: NROMOV_ 5, 5, 7, 5 inserts links 5, 7 and 5.
                var asixcaja = new ASIXCAJA(Environment);
                long _NROMOV = 0;

                if (dtDet.Rows.Count == 0)
                    throw new Exception("Debe ingresar al menos una linea de asiento");

                _NROMOV = 0;
                if (dtDet.Columns.Contains("NROMOV_"))
                {
                    foreach (DataRow dr in dtDet.Rows)
                    {

                        if (E.NNInt64(dr["NROMOV_"]) > 0 && _NROMOV != E.NNInt64(dr["NROMOV_"]))
                        {
                            _NROMOV = E.NNInt64(dr["NROMOV_"]);

                            asixcaja.ASIENT_ = intCom;
                            asixcaja.NROMOV_ = E.NNInt32(dr["NROMOV_"]);

                            if (!asixcaja.Agregar())
                                throw new Exception("Error al intentar grabar la relacion entre asiento y caja");
                        }
                    }
                }

                // Type 2 entries are also passed to GraboTran with operation D, the header's
                // ASIDEP_ and NUMERO_, a flag of 1 when PRESUP_ is set and 0 otherwise, and the
                // trimmed concept.
                if (CurrentEntry.TIPO_ == 2)
                    Environment.GraboTran("DELETEINS", "D", CurrentEntry.ASIDEP_, CurrentEntry.NUMERO_, "", E.NNInt32(E.IIf(CurrentEntry.PRESUP_, 1, 0)), E.Trim(CurrentEntry.CONCEP_), 0, 0);

                // Committed only when this call opened the transaction.
                if (!seTransaccion)
                    Environment.DB.FinTransaccion();

                intRet = intCom;

            }
            catch (Exception)
            {
                // Any failure returns 0 instead of throwing. Whatever message a save produced
                // stays in strErr. The rollback happens only for a transaction this call opened
                // that is still active; an outer transaction is left to its owner.
                if (!seTransaccion && Environment.DB.HayTransaccionActiva())
                    Environment.DB.RollbackTransaccion();

                intRet = 0;
            }

            return intRet;
        }
        /// <summary>
        /// Elimina Asiento
        /// </summary>
        /// <returns></returns>
        public bool EliminarAsiento()
        {
            // Convenience overload that drops the error text. The result is still true or false.
            var strErr = "";
            return EliminarAsiento(ref strErr);
        }
        /// <summary>
        /// Elimina Asiento
        /// </summary>
        /// <returns></returns>
        public bool EliminarAsiento(ref string strErr)
        {
            bool ret;

            try
            {
                // Deletes the entry identified by CurrentEntry.NUMERO_, which the caller must set.
                // A transaction is always opened here. Any failure rolls it back and returns false
                // instead of throwing.
                Environment.DB.InicioTransaccion();

                // Validar confirms the header exists. CONCEP_, TIPO_, ASIDEP_ and PRESUP_ are read
                // below from CurrentEntry as it stands after this call.
                if (!CurrentEntry.Validar())
                    throw new Exception("El asiento no existe");

                // Entries whose concept starts with Constantes.CONCEPMOVCUP also have MOVCUPONES
                // and MOVCHEQUES3 rows, which are removed first using the filter '=' followed by
                // the entry number. A null CONCEP_ makes StartsWith throw, which ends in rollback
                // and false.
                if (CurrentEntry.CONCEP_.StartsWith(Constantes.CONCEPMOVCUP))
                {
                    var movCup = new MOVCUPONES(Environment);
                    if (!movCup.Eliminar("=" + E.NNString(CurrentEntry.NUMERO_), false, ref strErr))
                        throw new Exception("Error al tratar de eliminar los cupones del asiento: " + strErr);
                }

                if (CurrentEntry.CONCEP_.StartsWith(Constantes.CONCEPMOVCUP))
                {
                    var movChe = new MOVCHEQUES3(Environment);
                    if (!movChe.Eliminar("=" + E.NNString(CurrentEntry.NUMERO_), false, ref strErr))
                        throw new Exception("Error al tratar de eliminar los cheques del asiento: " + strErr);
                }

                // Lines are deleted before the header. The condition passed to Eliminar is '='
                // plus the number, for example =123.
                if (!(new DETASIENTOS(Environment).Eliminar("=" + E.NNString(CurrentEntry.NUMERO_), false, ref strErr)))
                    throw new Exception("Error al tratar de eliminar el detalle del asiento: " + strErr);

                if (!CurrentEntry.Eliminar("", false, ref strErr))
                    throw new Exception("Error al tratar de eliminar el asiento: " + strErr);

                // GraboTran receives operation A, with a flag of 1 when PRESUP_ is false and 2
                // when it is true.
                if (CurrentEntry.TIPO_ == 2)
                    Environment.GraboTran("DELETEINS", "A", CurrentEntry.ASIDEP_, CurrentEntry.NUMERO_, "", E.NNInt32(E.IIf(!CurrentEntry.PRESUP_, 1, 2)), E.Trim(CurrentEntry.CONCEP_), 0, 0);

                ret = true;

                Environment.DB.FinTransaccion();
            }
            catch (Exception)
            {
                Environment.DB.RollbackTransaccion();
                ret = false;
            }

            return ret;
        }
        /// <summary>
        /// Modificacion de asientos
        /// </summary>
        /// <param name="dtDetAsiento"></param>
        /// <param name="autoAsi"></param>
        /// <returns></returns>
        public bool ModificarAsiento(DataTable dtDetAsiento, bool autoAsi)
        {
            // Forwards with strErr discarded. Exceptions still reach the caller, because the main
            // overload rethrows.
            var strErr = "";
            return ModificarAsiento(dtDetAsiento, autoAsi, ref strErr);
        }
        /// <summary>
        /// Modificar asiento por solo espensas, ya que solo trigge el DETMODASIGUALTRIG
        /// </summary>
        /// <param name="dtDetAsiento"></param>
        /// <returns></returns>
        public bool ModificarAsiento(DataTable dtDetAsiento)
        {
            // Same as the main overload with autoAsi false, so every line is deleted and
            // rewritten.
            var strErr = "";
            return ModificarAsiento(dtDetAsiento, false, ref strErr);
        }
        /// <summary>
        /// Modifica el asiento
        /// </summary>
        /// <param name="dtDetAsiento"></param>
        /// <param name="autoAsi"></param>
        /// <returns></returns>
        public bool ModificarAsiento(DataTable dtDetAsiento, bool autoAsi, ref string strErr)
        {
            var ret = false;

            try
            {
                // Rewrites the entry identified by CurrentEntry.NUMERO_: the header is updated
                // from CurrentEntry, cash links and lines are rebuilt, and the balance is checked.
                // A transaction is always opened here, and any failure rolls back and rethrows.
                Environment.DB.InicioTransaccion();

                // The header update comes first, so CurrentEntry must already hold every header
                // value that should remain.
                if (!CurrentEntry.Modificar("", ref strErr))
                    throw new Exception("Error al grabar la cabecera del asiento: " + strErr);

                DETASIENTOS Det = null;

                decimal debeTotal = 0, haberTotal = 0;
                // Manual mode (autoAsi false) drops every ASIXCAJA row of the entry and inserts
                // one per change of NROMOV_, with the same consecutive-repeat rule as
                // GrabarAsiento. Automatic mode leaves the cash links untouched.
                if (!autoAsi)
                {
                    var asixcaja = new ASIXCAJA(Environment);
                    long _NROMOV = 0;

                    if (!asixcaja.Eliminar("=" + E.NNString(CurrentEntry.NUMERO_), false, ref strErr))
                        throw new Exception("Error al eliminar la imputaciones de cajas" + strErr);

                    if (dtDetAsiento.Rows.Count == 0)
                        throw new Exception("Debe ingresar al menos una linea de asiento");

                    dtDetAsiento.DefaultView.Sort = "REGLON_";

                    if (dtDetAsiento.Columns.Contains("NROMOV_"))
                    {
                        foreach (DataRow dr in dtDetAsiento.Rows)
                        {
                            if (E.NNInt64(dr["NROMOV_"]) > 0 && _NROMOV != E.NNInt64(dr["NROMOV_"]))
                            {
                                _NROMOV = E.NNInt64(dr["NROMOV_"]);

                                asixcaja.ASIENT_ = CurrentEntry.NUMERO_;
                                asixcaja.NROMOV_ = E.NNInt32(dr["NROMOV_"]);

                                if (!asixcaja.Agregar(false, ref strErr))
                                    throw new Exception("Error al intentar grabar la relacion entre asiento y caja: " + strErr);
                            }
                        }
                    }
                }

                // Shared line object bound to the entry number. REGLON_ starts at 0 for the manual
                // numbering.
                Det = new DETASIENTOS(Environment) { NUMERO_ = CurrentEntry.NUMERO_, REGLON_ = 0 };

                //Grabar los nuevos detalles
                if (!autoAsi)
                {
                    // Manual mode deletes every line of the entry and inserts the table rows
                    // numbered 1 to n in Rows order.
                    if (!Det.Eliminar("=" + E.NNString(CurrentEntry.NUMERO_), false, ref strErr))
                        throw new Exception("Error al eliminar los detalles del asiento: " + strErr);

                    if (dtDetAsiento.Rows.Count == 0)
                        throw new Exception("Debe ingresar al menos una linea de asiento");

                    foreach (DataRow drow in dtDetAsiento.Rows)
                    {
                        Det.REGLON_ = E.NNInt16(Det.REGLON_ + 1);
                        Det.CUENTA_ = E.NNString(drow["CUENTA_"]);
                        Det.CENCOS_ = E.NNInt16(drow["CENCOS_"]);

                        // Side rule in this method: a non-zero MONTO is written as D with its
                        // value as is, sign included; otherwise _MONTO is written as H as is.
                        // Example: MONTO -20 becomes D -20 and lowers the debit total by 20.
                        if (E.NNDecimal(drow["MONTO"]) != decimal.Zero)
                        {
                            Det.TIPO_ = "D";
                            Det.MONTO_ = E.NNDecimal(drow["MONTO"]);
                        }
                        else
                        {
                            Det.TIPO_ = "H";
                            Det.MONTO_ = E.NNDecimal(drow["_MONTO"]);
                        }

                        Det.OBSERV_ = E.NNString(drow["OBSERV_"]);
                        Det.TASA_ = E.NNDecimal(drow["TASA_"]);

                        if (!Det.Agregar(false, ref strErr))
                            throw new Exception("Error al agregar los detalles del asiento: " + strErr);

                        if (Det.TIPO_ == "D")
                            debeTotal += Det.MONTO_;
                        else
                            haberTotal += Det.MONTO_;
                    }
                }
                else //Si es un asiento automatico
                {
                    if (dtDetAsiento.Rows.Count == 0)
                        throw new Exception("Debe ingresar al menos una linea de asiento");

                    // Automatic mode keeps the stored line numbers. nroReg counts table rows in
                    // Rows order and is compared with each row's REGLON value.
                    short nroReg = 0;
                    foreach (DataRow dr in dtDetAsiento.Rows)
                    {
                        nroReg = (short)(nroReg + 1);

                        // The automatic path reads the column REGLON, not REGLON_.
                        Det.REGLON_ = E.NNInt16(dr["REGLON"]);
                        Det.CUENTA_ = E.NNString(dr["CUENTA_"]);
                        Det.CENCOS_ = E.NNInt16(dr["CENCOS_"]);
                        Det.TASA_ = E.NNDecimal(dr["TASA_"]);

                        if (E.NNDecimal(dr["MONTO"]) != decimal.Zero)
                        {
                            Det.TIPO_ = "D";
                            Det.MONTO_ = E.NNDecimal(dr["MONTO"]);
                        }
                        else
                        {
                            Det.TIPO_ = "H";
                            Det.MONTO_ = E.NNDecimal(dr["_MONTO"]);
                        }

                        Det.OBSERV_ = E.NNString(dr["OBSERV_"]);

                        //Si es un reglon nuevo lo agrego
                        if (Det.REGLON_ == 0)
                        {
                            Det.REGLON_ = nroReg;
                            if (!Det.Agregar(false, ref strErr))
                                throw new Exception("Error al agregar los detalles del asiento: " + strErr);
                        }

                        //Si es un reglon nuevo en el medio de los existentes lo agrego y elimino los que faltan
                        if (Det.REGLON_ > nroReg)
                        {
                            while (E.NNInt16(dr["REGLON"]) > nroReg)
                            {
                                Det.REGLON_ = nroReg;
                                if (!Det.Eliminar("", false, ref strErr))
                                    throw new Exception("Error al eliminar los detalles del asiento ");

                                nroReg = E.NNInt16(nroReg + 1);
                            }

                            Det.REGLON_ = nroReg;
                        }

                        //Si no es renglon nuevo actualizo los datos
                        if (Det.REGLON_ == nroReg)
                        {
                            // Runs for existing lines and for lines just inserted, since a new
                            // line's REGLON_ was set to nroReg.
                            if (!Det.Modificar("", ref strErr))
                                throw new Exception("Error al agregar los detalles del asiento: " + strErr);
                        }

                        if (Det.TIPO_ == "D")
                            debeTotal = debeTotal + Det.MONTO_;
                        else
                            haberTotal = haberTotal + Det.MONTO_;
                    }

                    //Elimino los renglones sobrantes del detalle
                    if (!Det.Eliminar("=" + E.NNString(CurrentEntry.NUMERO_) + " AND REGLON_ > " + E.NNString(nroReg), false, ref strErr))
                        throw new Exception("Error al eliminar los detalles del asiento: " + strErr);

                }

                // Same two-decimal rounding as GrabarAsiento. The lines are already written, so an
                // imbalance throws and the rollback undoes the whole modification.
                debeTotal = Math.Round(debeTotal, 2);
                haberTotal = Math.Round(haberTotal, 2);

                if (debeTotal != haberTotal)
                    throw new Exception("El asiento no balancea");

                // GraboTran receives operation C, with a flag of 1 when PRESUP_ is set and 2
                // otherwise.
                if (CurrentEntry.TIPO_ == 2)
                    Environment.GraboTran("DELETEINS", "C", CurrentEntry.ASIDEP_, CurrentEntry.NUMERO_, "", E.NNInt32(E.IIf(CurrentEntry.PRESUP_, 1, 2)), E.Trim(CurrentEntry.CONCEP_), 0, 0);

                Environment.DB.FinTransaccion();

                ret = true;
            }
            catch (Exception ex)
            {
                // Rollback, then rethrow. Failures therefore surface as exceptions, and the
                // initial false in ret is never returned.
                Environment.DB.RollbackTransaccion();
                throw ex;
            }

            return ret;
        }

        /// <summary>
        /// Metodo para grabar un asiento por wowo
        /// </summary>
        /// <param name="Asient"></param>
        /// <param name="podtDet"></param>
        /// <returns></returns>
        public long GrabarAsientoWOWO(ASIENTOS Asient, DataTable podtDet)
        {
            // Convenience overload that drops the error text.
            var strErr = "";
            return GrabarAsientoWOWO(Asient, podtDet, ref strErr);
        }
        /// <summary>
        /// Metodo para grabar un asiento por wowo
        /// </summary>
        /// <param name="Asient"></param>
        /// <param name="podtDet"></param>
        /// <param name="strErr"></param>
        /// <returns></returns>
        public long GrabarAsientoWOWO(ASIENTOS Asient, DataTable podtDet, ref string strErr)
        {
            long intRet;
            // Same flow as GrabarAsiento, but on the ASIENTOS passed in, so CurrentEntry is
            // untouched and Asient receives the new NUMERO_ and its defaults. Transaction
            // ownership, the 0 return on failure and strErr work as there.
            var seTransaccion = Environment.DB.HayTransaccionActiva();
            try
            {
                if (!seTransaccion)
                    Environment.DB.InicioTransaccion();

                // Reserved before the header insert, shared by the lines and the cash links, and
                // returned on success.
                var intCom = Environment.DB.Gen_ID("ASIENTOS", 1);
                if (intCom <= 0)
                    throw new Exception("No se pudo reservar un numero para el asiento.");

                Asient.NUMERO_ = intCom;

                // Defaults apply only to fields still 0 or unset, with the same values
                // GrabarAsiento uses.
                if (Asient.TIPO_ == 0)
                    Asient.TIPO_ = 1;

                if (Asient.DEPOSI_ == 0)
                    Asient.DEPOSI_ = Environment.Usuario.DEPOSI_;

                if (Asient.RESPON_ == 0)
                    Asient.RESPON_ = Environment.Usuario.NUMERO_;

                if (Asient.UNINEG_ == 0)
                    Asient.UNINEG_ = 1;

                if (Asient.ASIDEP_ == 0)
                    Asient.ASIDEP_ = Environment.Usuario.DEPOSI_;

                if (Asient.ASINUM_ == 0)
                    Asient.ASINUM_ = Asient.NUMERO_;

                if (Asient.FECING_ == DateTime.FromBinary(0))
                    Asient.FECING_ = DateTime.Now;

                Asient.HORA_ = DateTime.Now.TimeOfDay;
                if (!Asient.Agregar(false, ref strErr))
                    throw new Exception("Error general al intentar grabar el asiento.-" + strErr);

                var Det = new DETASIENTOS(Environment) { NUMERO_ = intCom, REGLON_ = 0 };

                decimal debeTotal = 0, haberTotal = 0;
                if (podtDet.Rows.Count == 0)
                    throw new Exception("Debe ingresar al menos una linea de asiento");

                //Si el asiento comparte con presupuesto modifico el signo de los valores
                if (Asient.TIPO_ == 2)
                {
                    // The adjustment changes podtDet in place. The loop below then follows the
                    // MONTO/_MONTO side rule described in GrabarAsiento.
                    foreach (DataRow dr in podtDet.Rows)
                    {
                        if (E.NNDouble(dr["MONTO"]) != 0)
                        {
                            if (E.NNDouble(dr["MONTO"]) < 0)
                                dr["_MONTO"] = Math.Abs(E.NNDouble(dr["MONTO"]));
                        }
                        else
                        {
                            if (E.NNDouble(dr["_MONTO"]) < 0)
                                dr["MONTO"] = Math.Abs(E.NNDouble(dr["_MONTO"]));
                        }
                    }

                    podtDet.DefaultView.Sort = "REGLON_";
                }

                // Lines are numbered 1 to n in DefaultView order. The REGLON_ sort is set only for
                // type 2.
                foreach (DataRowView drow in podtDet.DefaultView)
                {
                    Det.REGLON_ = E.NNInt16(Det.REGLON_ + 1);
                    Det.CUENTA_ = E.NNString(drow["CUENTA_"]);
                    Det.CENCOS_ = E.NNInt16(drow["CENCOS_"]);

                    if (E.NNDouble(drow["MONTO"]) != 0)
                    {
                        Det.MONTO_ = Math.Abs(E.NNDecimal(drow["MONTO"]));
                        Det.TIPO_ = E.IIf(E.NNDecimal(drow["MONTO"]) > Decimal.Zero, "D", "H").ToString();
                    }
                    else
                    {
                        Det.MONTO_ = Math.Abs(E.NNDecimal(drow["_MONTO"]));
                        Det.TIPO_ = E.IIf(E.NNDecimal(drow["_MONTO"]) > Decimal.Zero, "H", "D").ToString();
                    }

                    Det.OBSERV_ = E.NNString(drow["OBSERV_"]);
                    Det.TASA_ = E.NNDecimal(drow["TASA_"]);

                    // A primary key violation is reported as a repeated key in both strErr and the
                    // exception.
                    if (!Det.Agregar(false, ref strErr))
                    {
                        if (strErr.Contains("PK_DETASIENTOS"))
                        {
                            strErr = "Clave de asiento repetida";
                            throw new Exception("Clave de asiento repetida");
                        }
                        else
                            throw new Exception("Error al grabar el detalle del asiento: " + strErr);
                    }

                    if (Det.TIPO_ == "D")
                        debeTotal += Det.MONTO_;
                    else
                        haberTotal += Det.MONTO_;
                }

                // Two-decimal rounding before the balance comparison, as in GrabarAsiento.
                debeTotal = Math.Round(debeTotal, 2);
                haberTotal = Math.Round(haberTotal, 2);

                if (debeTotal != haberTotal)
                    throw new Exception("El asiento no balancea");


                // para un asiento desde una caja debe grabar en aplicados
                var asixcaja = new ASIXCAJA(Environment);
                long _NROMOV = 0;

                if (podtDet.Rows.Count == 0)
                    throw new Exception("Debe ingresar al menos una linea de asiento");

                _NROMOV = 0;
                // One ASIXCAJA link per change of positive NROMOV_ in Rows order, only when the
                // column exists.
                if (podtDet.Columns.Contains("NROMOV_"))
                {
                    foreach (DataRow dr in podtDet.Rows)
                    {
                        if (E.NNInt64(dr["NROMOV_"]) > 0 && _NROMOV != E.NNInt64(dr["NROMOV_"]))
                        {
                            _NROMOV = E.NNInt64(dr["NROMOV_"]);

                            asixcaja.ASIENT_ = intCom;
                            asixcaja.NROMOV_ = E.NNInt32(dr["NROMOV_"]);

                            if (!asixcaja.Agregar())
                                throw new Exception("Error al intentar grabar la relacion entre asiento y caja");
                        }
                    }
                }

                if (Asient.TIPO_ == 2)
                {
                    // Operation D, with a flag of 0 when PRESUP_ is false and 1 when it is true,
                    // the same values GrabarAsiento sends.
                    Environment.GraboTran("DELETEINS", "D", Asient.ASIDEP_, Asient.NUMERO_, "", E.NNInt32(E.IIf(!Asient.PRESUP_, 0, 1)), E.Trim(Asient.CONCEP_), 0, 0);
                }

                if (!seTransaccion)
                    Environment.DB.FinTransaccion();

                intRet = intCom;
            }
            catch (Exception)
            {
                // Returns 0 on failure. The rollback happens only when this call opened the
                // transaction and it is still active.
                if (!seTransaccion && Environment.DB.HayTransaccionActiva())
                    Environment.DB.RollbackTransaccion();

                intRet = 0;
            }

            return intRet;
        }
        /// <summary>
        /// Graba el Auto Asiento
        /// </summary>
        /// <param name="cp"></param>
        /// <param name="dt"></param>
        /// <returns></returns>
        public bool GrabarAutoAsiento(DColection cp, DataTable dt)
        {
            try
            {

                // Replaces the AUTOASIENTO rows that match cp with the non-deleted rows of dt, in
                // one transaction, and logs both sets. It returns true after commit and false
                // after a rollback on any exception.
                Environment.DB.InicioTransaccion();

                var AutoA = new AUTOASIENTO(Environment);

                var Qeliminar = "";

                // Every key of cp becomes an equality against a parameter of the same name, joined
                // by AND, and the last four characters are then cut. Example: keys COMPRO_ and
                // UNINEG_ give 'COMPRO_ = @COMPRO_ AND UNINEG_ = @UNINEG_ '. The key names go into
                // the SQL as column names.
                foreach (string key in cp.Keys)
                    Qeliminar += key + " = @" + key + " AND ";

                Qeliminar = E.Left(Qeliminar, E.Len(Qeliminar) - 4);

                // cp supplies the parameters for both the read and the delete that follow.
                Environment.DB.ImportParameters(cp);
                // The current rows are read before deletion so that the log can show what was
                // replaced.
                AutoA.Consultar(AutoA.dt, Qeliminar);

                // The log text is a tag string: one <o> block per old row, then a <z> marker, then
                // one <o> block per new row. Inside each block, u holds UNINEG_, k COMPRO_, v
                // CODIMP_, t TIPO_ and c CUENTA_.
                var strjson = "<t>";
                foreach (DataRow drowaa in AutoA.dt.Rows)
                    strjson += "<o><u>" + E.NNString(drowaa["UNINEG_"]) + "</u><k>" + E.NNString(drowaa["COMPRO_"]) + "</k><v>" + E.NNString(drowaa["CODIMP_"]) + "</v><t>" + E.NNString(drowaa["TIPO_"]) + "</t><c>" + E.NNString(drowaa["CUENTA_"]) + "</c></o>";

                // The deletion uses the same condition and the same imported parameters as the
                // read.
                AutoA.Eliminar(Qeliminar);

                // COMPRO_ and UNINEG_ must be keys of cp. If one is missing, the dictionary
                // indexer throws KeyNotFoundException, which rolls back the deletion.
                AutoA.COMPRO_ = E.NNString(cp["COMPRO_"]);
                AutoA.UNINEG_ = E.NNInt16(cp["UNINEG_"]);

                strjson += "<z>";
                foreach (DataRow dr in dt.Rows)
                {
                    // Rows marked Deleted in dt are skipped, because reading their current values
                    // would throw DeletedRowInaccessibleException.
                    if (dr.RowState != DataRowState.Deleted)
                    {
                        AutoA.CODIMP_ = E.NNInt16(dr["CODIMP_"]);
                        AutoA.CENCOS_ = E.NNInt16(dr["CENCOS_"]);
                        AutoA.CUENTA_ = E.NNString(dr["CUENTA_"]);
                        // DEFECT_ is always saved as 0. ORDEN_ and TIPO_ come from the row.
                        AutoA.DEFECT_ = 0;
                        AutoA.ORDEN_ = E.NNInt16(dr["ORDEN_"]);
                        AutoA.TIPO_ = E.NNString(dr["TIPO_"]);
                        AutoA.Agregar();

                        strjson += "<o><u>" + E.NNString(AutoA.UNINEG_) + "</u><k>" + AutoA.COMPRO_ + "</k><v>" + E.NNString(dr["CODIMP_"]) + "</v><t>" + E.NNString(dr["TIPO_"]) + "</t><c>" + E.NNString(dr["CUENTA_"]) + "</c></o>";
                    }
                }

                // Logged once, after all inserts.
                Environment.GrabarLog("Auto-asientos", strjson, 0, "");

                Environment.DB.FinTransaccion();

                return true;
            }
            catch (Exception)
            {
                Environment.DB.RollbackTransaccion();
                return false;
            }
        }
        /// <summary>
        /// Metodo para insertar asientos generados por conciliacion
        /// </summary>
        /// <param name="drAsi"></param>
        /// <param name="nroMovBan"></param>
        /// <param name="numCue"></param>
        /// <returns></returns>
        public long GrabarAsientoConciliacion(DataRow drAsi, int nroMovBan, string numCue)
        {
            // Creates a two-line entry from one reconciliation row and links it to a bank
            // movement. No transaction is opened, committed or rolled back here.
            var totDebe = default(decimal);
            var totHaber = default(decimal);
            var strErr = "";

            try
            {
                //Verifico datos
                if (drAsi == null)
                    throw new Exception("No se recibio correctamente el DataRow con los datos del asiento");

                //Reservo Nro. de Asiento
                var intCom = Environment.DB.Gen_ID("ASIENTOS", 1);
                if (intCom < 0)
                    throw new Exception("No se pudo reservar un numero para el asiento.");

                // Asiento
                if (!(new ASIENTOS(Environment) { NUMERO_ = intCom, ASINUM_ = intCom, ASIDEP_ = Environment.Usuario.DEPOSI_ }).Agregar(false, ref strErr))
                    throw new Exception("Error general al intentar grabar el asiento." + strErr);

                // Detalles de Asiento
                var Det = new DETASIENTOS(Environment) { NUMERO_ = intCom, REGLON_ = 0 };

                // REGLON_ 1 uses the row's CUENTA_ and REGLON_ 2 the bank account numCue, with the
                // same amount on opposite sides. Example: MONTO 200 gives REGLON_ 1 D 200 and
                // REGLON_ 2 H 200. MONTO 0 with _MONTO 150 gives REGLON_ 1 H 150 and REGLON_ 2 D
                // 150.
                for (var i = 1; i <= 2; i++)
                {
                    Det.REGLON_ = E.NNInt16(i);
                    Det.CUENTA_ = E.NNString(E.IIf(i == 1, E.NNString(drAsi["CUENTA_"]), numCue));
                    // Both lines carry the row's CENCOS_ and TASA_. OBSERV_ stays empty.
                    Det.CENCOS_ = E.NNInt16(drAsi["CENCOS_"]);

                    if (E.NNDecimal(drAsi["MONTO"]) != decimal.Zero)
                    {
                        if (i == 1)
                        {
                            Det.MONTO_ = Math.Abs(E.NNDecimal(drAsi["MONTO"]));
                            Det.TIPO_ = E.NNString(E.IIf(E.NNDecimal(drAsi["MONTO"]) > decimal.Zero, "D", "H"));
                        }
                        else
                        {
                            Det.MONTO_ = Math.Abs(E.NNDecimal(drAsi["MONTO"]));
                            Det.TIPO_ = E.NNString(E.IIf(E.NNDecimal(drAsi["MONTO"]) > decimal.Zero, "H", "D"));
                        }
                    }
                    else
                    {
                        if (i == 1)
                        {
                            Det.MONTO_ = Math.Abs(E.NNDecimal(drAsi["_MONTO"]));
                            Det.TIPO_ = E.NNString(E.IIf(E.NNDecimal(drAsi["_MONTO"]) > decimal.Zero, "H", "D"));
                        }
                        else
                        {
                            Det.MONTO_ = Math.Abs(E.NNDecimal(drAsi["_MONTO"]));
                            Det.TIPO_ = E.NNString(E.IIf(E.NNDecimal(drAsi["_MONTO"]) > decimal.Zero, "D", "H"));
                        }
                    }

                    Det.OBSERV_ = "";
                    Det.TASA_ = E.NNDecimal(drAsi["TASA_"]);

                    if (!Det.Agregar(false, ref strErr))
                        throw new Exception("Error al grabar el detalle del asiento: " + strErr);

                    if (Det.TIPO_ == "D")
                        totDebe += Det.MONTO_;
                    else
                        totHaber += Det.MONTO_;

                }//End For

                // Both lines hold the same absolute amount on opposite sides, so after rounding
                // the totals match.
                totDebe = Math.Round(totDebe, 2);
                totHaber = Math.Round(totHaber, 2);

                if (totDebe != totHaber)
                    throw new Exception("El asiento no balancea");

                // Lo asocio al Movimiento
                if (!(new ASIXMOVBAN(Environment) { ASIENT_ = intCom, MOVBAN_ = E.NNInt16(nroMovBan), ASIBAN_ = E.NNInt32(drAsi["ASIBAN_"]), REGBAN_ = E.NNInt16(drAsi["REGLON_"]) }).Agregar(false, ref strErr))
                    throw new Exception("Error general al intentar grabar la relacion asiento-mov.-" + strErr);

                // Returns the reserved number. Any failure is wrapped with the inner exception
                // kept, and nothing already written is undone here.
                return intCom;
            }
            catch (Exception ex)
            {
                throw new Exception("Error inesperado al generar asiento desde la conciliación de bancos", ex);
            }
        }
        /// <summary>
        /// Metodo para grabar el asiento de resultado
        /// </summary>
        /// <param name="ctaResult"></param>
        /// <param name="ctaResEjer"></param>
        /// <param name="fecDsd"></param>
        /// <param name="fecHst"></param>
        /// <param name="presup"></param>
        /// <param name="uniNeg"></param>
        /// <returns></returns>
        public long GrabarAsientoResultado(string ctaResult, string ctaResEjer, DateTime fecDsd, DateTime fecHst, bool presup, short uniNeg)
        {
            // Builds a result entry. For each account it nets every line of non-type-4 entries in
            // the period and unit whose concept starts with one of the prefixes in ctaResult,
            // writes one opposite line to bring that account to zero, and posts the difference to
            // ctaResEjer. It runs in its own transaction, which is rolled back with a wrapped
            // exception on any failure.
            var Det = new DETASIENTOS(Environment);
            var Cta = new PLANCUENTAS(Environment);

            var strErr = "";

            long _Numero;

            try
            {
                Environment.DB.InicioTransaccion();

                Cta.CUENTA_ = ctaResEjer;
                // The destination account must exist before any query or insert runs.
                if (!Cta.Validar())
                    throw new Exception("No se encuentra la cuenta de resultado del ejercicio - " + ctaResEjer);

                // Each piece taken from ctaResult by E.ExtractValor with '-' becomes CONCEP_ LIKE
                // 'piece-%', with single quotes doubled, and the pieces are joined by OR. An empty
                // ctaResult leaves the filter empty, and the Substring below then throws
                // ArgumentOutOfRangeException.
                var strCuentas = ctaResult;
                var strFiltroCuentas = "";
                while (!string.IsNullOrEmpty(strCuentas))
                    strFiltroCuentas += "ASIENTOS.CONCEP_ LIKE '" + E.ExtractValor(ref strCuentas, "-").Replace("'", "''") + "-%' OR ";

                // Cuts the trailing 'OR ' (three characters) and wraps the terms in parentheses.
                strFiltroCuentas = "(" + strFiltroCuentas.Substring(0, strFiltroCuentas.Length - 3) + ")";

                // Ordering by DETASIENTOS.CUENTA_ is required: the loop nets consecutive rows of
                // the same account and writes a line each time the account changes.
                var strQ = "SELECT DETASIENTOS.* FROM ASIENTOS, DETASIENTOS WHERE ASIENTOS.NUMERO_ = DETASIENTOS.NUMERO_ AND ASIENTOS.TIPO_ != 4 AND " + E.NNString(E.IIf(presup, "ASIENTOS.PRESUP_ = 1", "ASIENTOS.PRESUP_ = 0")) + " AND " + strFiltroCuentas + " AND (ASIENTOS.FECHA_ >= @FECDSD AND ASIENTOS.FECHA_ <= @FECHST AND ASIENTOS.UNINEG_ = @UNINEG) ORDER BY DETASIENTOS.CUENTA_";

                // Only the three parameters of this query are bound.
                Environment.DB.ClearAllParameters();

                Environment.DB.AddParameter("FECDSD", fecDsd);
                Environment.DB.AddParameter("FECHST", fecHst);
                Environment.DB.AddParameter("UNINEG", uniNeg);

                var dt = Environment.Query(strQ);

                // With no matching lines there is nothing to transfer. The exception rolls back
                // before any header exists.
                if (dt.Rows.Count == 0)
                    throw new Exception("No se generan movimientos de resultado a transferir para el periodo del " + fecDsd.ToString() + " al " + fecHst.ToString());

                // CurrentEntry gets a new number and type Ajuste. Fields not set here, such as
                // FECHA_, UNINEG_ and the start of CONCEP_, keep what the caller left on
                // CurrentEntry.
                CurrentEntry.NUMERO_ = Environment.DB.Gen_ID("ASIENTOS", 1);
                CurrentEntry.DEPOSI_ = Environment.Usuario.DEPOSI_;
                CurrentEntry.ASIDEP_ = Environment.Usuario.DEPOSI_;
                CurrentEntry.ASINUM_ = CurrentEntry.NUMERO_;
                CurrentEntry.TIPO_ = E.NNInt16(Comunes.FuncionesComunes.ETipoAsientos.Ajuste);
                // For a budget run the text ' - RESULTADO PRESUPUESTADO ' is appended to the
                // existing concept.
                CurrentEntry.CONCEP_ = CurrentEntry.CONCEP_ + E.NNString(E.IIf(presup, " - RESULTADO PRESUPUESTADO ", ""));
                if (!CurrentEntry.Agregar(false, ref strErr))
                    throw new Exception("Error general al intentar grabar el asiento.", new Exception(strErr));

                // The first row's account seeds strCueAnt, so the first row never triggers a
                // write.
                var strCueAnt = E.NNString((dt.Rows[0]["CUENTA_"]));
                decimal dMonto = default, dMontoTotDebe = default, dMontoTotHaber = default;
                var i = 0;
                // Debit lines take numbers 1, 2, 3 from i. Credit lines take Rows.Count + 2 and up
                // from j. The two ranges cannot meet, and debits come first. ReordenarAsiento
                // closes the gap later.
                var j = E.NNInt32(dt.Rows.Count + 1);

                foreach (DataRow dr in dt.Rows)
                {
                    // Hago el renglon de cuenta anterior
                    if (strCueAnt != E.NNString(dr["CUENTA_"]))
                    {
                        // An account whose net is zero gets no line.
                        if (dMonto != decimal.Zero)
                        {
                            Det.CENCOS_ = 1;
                            Det.CUENTA_ = strCueAnt;
                            Det.MONTO_ = Math.Abs(dMonto);
                            Det.NUMERO_ = CurrentEntry.NUMERO_;
                            Det.OBSERV_ = CurrentEntry.CONCEP_;
                            // The line takes the side opposite to the net: a positive dMonto (net
                            // debit) gives H and a negative one gives D, for the absolute amount.
                            // Trace with A D 100, A H 30, B H 50, where j starts at 4: when B
                            // arrives, A's net of 70 becomes H 70 as REGLON_ 5. After the loop,
                            // B's -50 becomes D 50 as REGLON_ 1. The difference of -20 gives
                            // ctaResEjer D 20 as REGLON_ 2, and reordering turns 1, 2, 5 into 1,
                            // 2, 3.
                            Det.TIPO_ = E.NNString(E.IIf(dMonto > decimal.Zero, "H", "D"));

                            if (Det.TIPO_ == "D")
                            {
                                i += 1;
                                Det.REGLON_ = E.NNInt16(i);
                            }
                            else
                            {
                                j += 1;
                                Det.REGLON_ = E.NNInt16(j);
                            }

                            if (!Det.Agregar(false, ref strErr))
                                throw new Exception("Error general al intentar grabar el DETASIENTOS." + Det.CUENTA_ + ".-", new Exception(strErr));

                            if (Det.TIPO_ == "D")
                                dMontoTotDebe += Det.MONTO_;
                            else
                                dMontoTotHaber += Det.MONTO_;
                        }

                        strCueAnt = E.NNString(dr["CUENTA_"]);
                        dMonto = decimal.Zero;
                    }


                    // Acumulo importes
                    dMonto += E.NNDecimal(E.IIf(E.NNString(dr["TIPO_"]) == "D", dr["MONTO_"], 0))
                                - E.NNDecimal(E.IIf(E.NNString(dr["TIPO_"]) == "H", dr["MONTO_"], 0));


                }//End For

                // The last account has no later change to trigger its write, so it is flushed here
                // with the same rules.
                if (dMonto != decimal.Zero)
                {
                    Det.CENCOS_ = 1;
                    Det.CUENTA_ = strCueAnt;
                    Det.MONTO_ = Math.Abs(dMonto);
                    Det.NUMERO_ = CurrentEntry.NUMERO_;
                    Det.OBSERV_ = CurrentEntry.CONCEP_;
                    Det.TIPO_ = E.NNString(E.IIf(dMonto > decimal.Zero, "H", "D"));


                    if (Det.TIPO_ == "D")
                    {
                        i += 1;
                        Det.REGLON_ = E.NNInt16(i);
                    }
                    else
                    {
                        j += 1;
                        Det.REGLON_ = E.NNInt16(j);
                    }


                    if (!Det.Agregar(false, ref strErr))
                        throw new Exception("Error general al intentar grabar el DETASIENTOS." + Det.CUENTA_ + ".-", new Exception(strErr));

                    if (Det.TIPO_ == "D")
                        dMontoTotDebe += Det.MONTO_;
                    else
                        dMontoTotHaber += Det.MONTO_;

                }
                //Grabo la cuenta de ejercicio
                if (dMontoTotDebe == 0 && dMontoTotHaber == 0)
                    throw new Exception("No se pudo General el asiento de Cierre Contable.");
                else
                {
                    // The difference is rounded to four decimals. When it is zero the lines
                    // already balance, and no line is written for ctaResEjer.
                    if (Math.Round(dMontoTotDebe - dMontoTotHaber, 4) != decimal.Zero)
                    {
                        Det.CENCOS_ = 1;
                        Det.CUENTA_ = ctaResEjer;
                        Det.MONTO_ = Math.Abs(Math.Round(dMontoTotDebe - dMontoTotHaber, 4));
                        Det.NUMERO_ = CurrentEntry.NUMERO_;
                        Det.OBSERV_ = CurrentEntry.CONCEP_;
                        Det.TIPO_ = E.NNString(E.IIf(dMontoTotDebe - dMontoTotHaber > decimal.Zero, "H", "D"));

                        if (Det.TIPO_ == "D")
                        {
                            i += 1;
                            Det.REGLON_ = E.NNInt16(i);
                        }
                        else
                        {
                            j += 1;
                            Det.REGLON_ = E.NNInt16(j);
                        }

                        if (!Det.Agregar(false, ref strErr))
                            throw new Exception("Error general al intentar grabar el DETASIENTOS." + Det.CUENTA_ + " de ajuste.", new Exception(strErr));
                    }
                }

                //Verificar el reordenamiento del renglón
                if (!ReordenarAsiento(CurrentEntry.NUMERO_))
                    throw new Exception("Error al reordenar el asiento contable");

                // Captured before the commit and returned. The lines are numbered consecutively by
                // then, through ReordenarAsiento.
                _Numero = CurrentEntry.NUMERO_;

                Environment.DB.FinTransaccion();
            }
            catch (Exception ex)
            {
                Environment.DB.RollbackTransaccion();
                throw new Exception("Error inesperado al grabar asiento de resultado", ex);
            }

            return _Numero;
        }
        /// <summary>
        /// Cierre de asientos
        /// </summary>
        /// <param name="CtaActivo"></param>
        /// <param name="CtaPasivo"></param>
        /// <param name="CtaPatNet"></param>
        /// <param name="FecDsd"></param>
        /// <param name="FecHst"></param>
        /// <param name="GrabAper"></param>
        /// <param name="Presup"></param>
        /// <returns></returns>
        public long GrabarAsientoCierre(int CtaActivo, int CtaPasivo, int CtaPatNet, DateTime FecDsd, DateTime FecHst, bool GrabAper = false, bool Presup = false)
        {
            // Builds a closing entry. For each account of the plan groups selected by CLAVEINT_,
            // it nets the lines in the period and writes the opposite line. No balancing line is
            // added: the method throws when the generated lines do not balance. It can also write
            // the opening entry as the reversal of the closing one.
            long retNum;
            var Det = new DETASIENTOS(Environment);
            var strErr = "";

            try
            {
                Environment.DB.InicioTransaccion();

                // Accounts are selected where PLANCUENTAS.CLAVEINT_ equals any of the three ints.
                // The business unit comes from CurrentEntry.UNINEG_, which the caller must set
                // beforehand.
                var strQ = "SELECT DETASIENTOS.* FROM ASIENTOS, DETASIENTOS WHERE ASIENTOS.NUMERO_ = DETASIENTOS.NUMERO_ AND ASIENTOS.TIPO_ != 4 AND " + E.NNString(E.IIf(Presup, "ASIENTOS.PRESUP_ = 1", "ASIENTOS.PRESUP_ = 0")) + " AND ((ASIENTOS.FECHA_ >= @FECDSD AND ASIENTOS.FECHA_ <= @FECHST) AND ASIENTOS.UNINEG_ = @UNINEG AND DETASIENTOS.CUENTA_ IN (SELECT CUENTA_ FROM PLANCUENTAS WHERE CLAVEINT_ IN(@CTAACTIVO, @CTAPASIVO, @CTAPATNET))) ORDER BY DETASIENTOS.CUENTA_";

                Environment.DB.ClearAllParameters();

                Environment.DB.AddParameter("FECDSD", FecDsd);
                Environment.DB.AddParameter("FECHST", FecHst);
                Environment.DB.AddParameter("CTAACTIVO", CtaActivo);
                Environment.DB.AddParameter("CTAPASIVO", CtaPasivo);
                Environment.DB.AddParameter("CTAPATNET", CtaPatNet);
                Environment.DB.AddParameter("UNINEG", CurrentEntry.UNINEG_);


                var dt = Environment.Query(strQ);

                if (dt.Rows.Count == 0)
                    throw new Exception("No se generan movimientos de cierre para el periodo del " + FecDsd.ToString() + " al " + FecHst.ToString());

                // Same header set-up as GrabarAsientoResultado, with ' - CIERRE PRESUPUESTADO '
                // appended for budget runs.
                CurrentEntry.NUMERO_ = Environment.DB.Gen_ID("ASIENTOS", 1);
                CurrentEntry.DEPOSI_ = Environment.Usuario.DEPOSI_;
                CurrentEntry.ASIDEP_ = Environment.Usuario.DEPOSI_;
                CurrentEntry.ASINUM_ = CurrentEntry.NUMERO_;
                CurrentEntry.TIPO_ = E.NNInt16(Comunes.FuncionesComunes.ETipoAsientos.Ajuste);
                CurrentEntry.CONCEP_ = CurrentEntry.CONCEP_ + E.NNString(E.IIf(Presup, " - CIERRE PRESUPUESTADO ", ""));

                if (!CurrentEntry.Agregar(false, ref strErr))
                    throw new Exception("Error general al intentar grabar el asiento.", new Exception(strErr));

                var strCueAnt = E.NNString((dt.Rows[0]["CUENTA_"]));
                decimal dMonto = default, dMontoTotDebe = default, dMontoTotHaber = default;
                var i = 0;
                // Same numbering scheme: debits from 1 and credits from Rows.Count + 2, closed up
                // later by ReordenarAsiento.
                var j = E.NNInt32(dt.Rows.Count + 1);

                foreach (DataRow dr in dt.Rows)
                {
                    // Hago el renglon de cuenta anterior
                    if (strCueAnt != E.NNString(dr["CUENTA_"]))
                    {
                        if (dMonto != decimal.Zero)
                        {
                            Det.CENCOS_ = 1;
                            Det.CUENTA_ = strCueAnt;
                            Det.MONTO_ = Math.Abs(dMonto);
                            Det.NUMERO_ = CurrentEntry.NUMERO_;
                            Det.OBSERV_ = CurrentEntry.CONCEP_;
                            // Opposite side of the net, so each selected account is brought to
                            // zero.
                            Det.TIPO_ = E.NNString(E.IIf(dMonto > decimal.Zero, "H", "D"));

                            if (Det.TIPO_ == "D")
                            {
                                i += 1;
                                Det.REGLON_ = E.NNInt16(i);
                            }
                            else
                            {
                                j += 1;
                                Det.REGLON_ = E.NNInt16(j);
                            }

                            if (!Det.Agregar(false, ref strErr))
                                throw new Exception("Error general al intentar grabar el DETASIENTOS." + Det.CUENTA_ + ".-", new Exception(strErr));

                            if (Det.TIPO_ == "D")
                                dMontoTotDebe += Det.MONTO_;
                            else
                                dMontoTotHaber += Det.MONTO_;
                        }

                        strCueAnt = E.NNString(dr["CUENTA_"]);
                        dMonto = decimal.Zero;
                    }


                    // Acumulo importes
                    dMonto += E.NNDecimal(E.IIf(E.NNString(dr["TIPO_"]) == "D", dr["MONTO_"], 0))
                                - E.NNDecimal(E.IIf(E.NNString(dr["TIPO_"]) == "H", dr["MONTO_"], 0));

                }//End For

                // Flushes the last account's net, which no later change triggers.
                if (dMonto != decimal.Zero)
                {
                    Det.CENCOS_ = 1;
                    Det.CUENTA_ = strCueAnt;
                    Det.MONTO_ = Math.Abs(dMonto);
                    Det.NUMERO_ = CurrentEntry.NUMERO_;
                    Det.OBSERV_ = CurrentEntry.CONCEP_;
                    Det.TIPO_ = E.NNString(E.IIf(dMonto > decimal.Zero, "H", "D"));

                    if (Det.TIPO_ == "D")
                    {
                        i += 1;
                        Det.REGLON_ = E.NNInt16(i);
                    }
                    else
                    {
                        j += 1;
                        Det.REGLON_ = E.NNInt16(j);
                    }

                    if (!Det.Agregar(false, ref strErr))
                        throw new Exception("Error general al intentar grabar el DETASIENTOS." + Det.CUENTA_ + ".-", new Exception(strErr));

                    if (Det.TIPO_ == "D")
                        dMontoTotDebe += Det.MONTO_;
                    else
                        dMontoTotHaber += Det.MONTO_;

                }

                if (dMontoTotDebe == 0 && dMontoTotHaber == 0)
                    throw new Exception("No se pudo General el asiento de Cierre Contable.");

                dMontoTotDebe = Math.Round(dMontoTotDebe, 4);
                dMontoTotHaber = Math.Round(dMontoTotHaber, 4);

                // Both totals are rounded to four decimals and must be equal. When they are not,
                // the difference is added to the message.
                if (Math.Round(dMontoTotDebe - dMontoTotHaber, 4) != decimal.Zero)
                    throw new Exception("No se pudo General el asiento de Cierre Contable. " + (dMontoTotDebe - dMontoTotHaber).ToString());

                //Verificar el reordenamiento del renglón
                if (!ReordenarAsiento(CurrentEntry.NUMERO_))
                    throw new Exception("Error al reordenar el asiento contable");

                // Captured before the optional opening entry, because ReversarAsiento replaces
                // CurrentEntry.NUMERO_ with the number of the entry it creates.
                retNum = CurrentEntry.NUMERO_;

                if (GrabAper)
                {
                    // The opening entry reverses the closing entry inside this same transaction:
                    // ReversarAsiento sees the active transaction and leaves commit and rollback
                    // to this method. It is dated one day after the closing entry's FECHA_, has
                    // type Apertura and a concept prefixed with 'APERTURA: '.
                    if (!ReversarAsiento(CurrentEntry.NUMERO_, "APERTURA: " + CurrentEntry.CONCEP_, CurrentEntry.FECHA_.AddDays(1), (int)Comunes.FuncionesComunes.ETipoAsientos.Apertura))
                        throw new Exception("No se pudo General el asiento de apertura.");
                }

                Environment.DB.FinTransaccion();
            }
            catch (Exception ex)
            {
                Environment.DB.RollbackTransaccion();
                throw new Exception("Error inesperado al grabar asiento de cierre contable", ex);
            }

            return retNum;
        }
        /// <summary>
        /// Graba asintos modelos
        /// </summary>
        /// <param name="Concep"></param>
        /// <param name="dtDet"></param>
        /// <returns></returns>
        public bool GrabarAsientoModelo(string Concep, DataTable dtDet)
        {
            var strErr = "";

            bool retBol;
            try
            {
                // Saves a model entry in one transaction: an ASIENTOSMODELOS header named by
                // Concep and its lines. Failures roll back and are wrapped.
                Environment.DB.InicioTransaccion();

                // Grabo detalles
                var ASimod = new ASIENTOSMODELOS(Environment) { NOMBRE_ = Concep };

                if (!ASimod.Agregar(false, ref strErr))
                    throw new Exception("Error general al intentar grabar el asiento modelo.");

                // Lines use the header's NUMERO_ as it stands after Agregar and are numbered 1 to
                // n in Rows order.
                var Det = new DETASIENTOSMODELOS(Environment) { NUMERO_ = ASimod.NUMERO_, REGLON_ = 0 };

                foreach (DataRow drow in dtDet.Rows)
                {
                    Det.REGLON_ = E.NNInt16(Det.REGLON_ + 1);
                    Det.CUENTA_ = E.NNString(drow["CUENTA_"]);
                    // A zero cost centre is stored as 1.
                    Det.CENCOS_ = E.NNInt16(E.IIf(E.NNInt16(drow["CENCOS_"]) == 0, 1, drow["CENCOS_"]));
                    Det.MONTO_ = E.NNDecimal(drow["MONTO_"]);
                    Det.OBSERV_ = E.NNString(drow["OBSERV_"]);

                    // TIPO_ in the table is a boolean here: true means D, false means H.
                    if (E.NNBoolean(drow["TIPO_"]))
                        Det.TIPO_ = "D";
                    else
                        Det.TIPO_ = "H";

                    if (!Det.Agregar(false, ref strErr))
                        throw new Exception("Error al grabar el detalle del asiento modelo.");
                }

                Environment.DB.FinTransaccion();

                retBol = true;
            }
            catch (Exception ex)
            {
                Environment.DB.RollbackTransaccion();
                throw new Exception("Error inesperado", ex);
            }

            return retBol;
        }
        /// <summary>
        /// Modifica el asiento modelo
        /// </summary>
        /// <param name="numAsiMod"></param>
        /// <param name="Concep"></param>
        /// <param name="dtDet"></param>
        /// <returns></returns>
        public bool ModificarAsientoModelo(int numAsiMod, string Concep, DataTable dtDet, List<DataRow> listaDetEliminados)
        {

            // Updates a model entry: the header name first, then each non-deleted row of dtDet,
            // updated when its REGLON_ exists or inserted after the current highest number, and
            // finally the lines in listaDetEliminados are deleted. Everything runs in one
            // transaction, and failures roll back and are wrapped.
            short reglonN = 0;
            var strErr = "";

            bool retBol;
            try
            {
                Environment.DB.InicioTransaccion();

                // Consulto el padre del Asiento Modelo
                var ASimod = new ASIENTOSMODELOS(Environment) { NUMERO_ = E.NNInt32(numAsiMod), NOMBRE_ = Concep };

                if (!ASimod.Modificar("", ref strErr))
                    throw new Exception("Error al modificar el asiento contable.");

                var Det = new DETASIENTOSMODELOS(Environment) { NUMERO_ = ASimod.NUMERO_ };

                //Busco el mayor numero de reglon del detalle, para realizar los inserts posteriores
                foreach (DataRow drow in dtDet.Rows)
                {
                    // Deleted rows are skipped here and in the loop below, because their current
                    // values cannot be read.
                    if (drow.RowState != DataRowState.Deleted)
                    {
                        var reglon = E.NNInt16(drow["REGLON_"]);
                        if (reglon > reglonN)
                            reglonN = reglon;
                    }
                }

                //Grabar los detalles
                foreach (DataRow drow in dtDet.Rows)
                {
                    if (drow.RowState != DataRowState.Deleted)
                    {
                        Det.REGLON_ = E.NNInt16(drow["REGLON_"]);

                        // Validar runs with only NUMERO_ and REGLON_ set, before the other fields
                        // are copied from the row.
                        var bExisteReglon = Det.Validar();

                        Det.CUENTA_ = E.NNString(drow["CUENTA_"]);
                        Det.CENCOS_ = E.NNInt16(E.IIf(E.NNInt16(drow["CENCOS_"]) == 0, 1, drow["CENCOS_"]));
                        Det.MONTO_ = E.NNDecimal(drow["MONTO_"]);
                        Det.OBSERV_ = E.NNString(drow["OBSERV_"]);

                        if (E.NNBoolean(drow["TIPO_"]))
                            Det.TIPO_ = "D";
                        else
                            Det.TIPO_ = "H";

                        if (bExisteReglon)
                        {
                            if (!Det.Modificar("", ref strErr))
                                throw new Exception("Error al modificar el asiento modelo: " + strErr);
                        }
                        else
                        {
                            // New lines are numbered after the largest REGLON_ in the table,
                            // without filling gaps. Example: rows 1 and 2 plus a new row with
                            // REGLON_ 0 give reglonN 2, so the new line becomes 3.
                            reglonN = E.NNInt16(reglonN + 1);
                            Det.REGLON_ = reglonN;
                            if (!Det.Agregar(false, ref strErr))
                                throw new Exception("Error al grabar el detalle del asiento modelo: " + strErr);
                        }
                    }
                }

                //Borro los reglones que estaban en la primera carga del grid y ahora no estan
                if (listaDetEliminados != null && listaDetEliminados.Count > 0)
                {
                    // Deletion uses the REGLON_ each listed row held. The table's own Deleted rows
                    // are ignored above, so this list is the only source of removals.
                    foreach (DataRow dr in listaDetEliminados)
                    {
                        Det.NUMERO_ = ASimod.NUMERO_;
                        Det.REGLON_ = E.NNInt16(dr["REGLON_"]);

                        if (!Det.Eliminar("", false, ref strErr))
                            throw new Exception("Error al quitar el detalle del asiento modelo: " + strErr);
                    }
                }

                Environment.DB.FinTransaccion();
                retBol = true;
            }
            catch (Exception ex)
            {
                Environment.DB.RollbackTransaccion();
                throw new Exception("Error inesperado al modificar asiento modelo", ex);
            }


            return retBol;
        }
        /// <summary>
        /// Metodo para eliminar asiento de conciliacion
        /// </summary>
        /// <param name="movBan"></param>
        /// <param name="asiBan"></param>
        /// <param name="reglon"></param>
        /// <param name="numAsi"></param>
        /// <returns></returns>
        public bool EliminarAsientoConciliacion(int movBan, int asiBan, int reglon, int numAsi)
        {
            var stErr = "";

            try
            {
                // Removes a reconciliation entry. The ASIXMOVBAN link must exist with all four key
                // values; the link is deleted first, then the ASIENTOS header numAsi. No
                // transaction is opened or closed here.
                var asiXmovBan = new ASIXMOVBAN(Environment)
                {
                    ASIENT_ = numAsi,
                    MOVBAN_ = E.NNInt16(movBan),
                    ASIBAN_ = asiBan,
                    REGBAN_ = E.NNInt16(reglon)
                };

                if (!asiXmovBan.Validar())
                    throw new Exception("El asiento no existe");

                if (!asiXmovBan.Eliminar("", false, ref stErr))
                    throw new Exception("Error al intentar eliminar la relacion asiento-mov." + stErr);

                var asiento = new ASIENTOS(Environment) { NUMERO_ = numAsi };

                if (!asiento.Validar())
                    throw new Exception("No se encontro el asiento");

                if (!asiento.Eliminar("", false, ref stErr))
                    throw new Exception("Error al intentar eliminar el asiento" + stErr);



                return true;

            }
            catch (Exception ex)
            {
                // Rethrown as is.
                throw ex;
            }
        }
        #region Consultas
        /// <summary>
        /// Consulta Asientos
        /// </summary>
        /// <param name="cp"></param>
        /// <param name="ContaPresu"></param>
        /// <param name="TConta"></param>
        /// <param name="Exclu_Sucu"></param>
        /// <returns></returns>
        public DataTable ConsultarAsientos(DColection cp, bool ContaPresu = false, bool TConta = false, string Exclu_Sucu = "", bool ConSubTipos = false)
        {
            try
            {
                // Filters are read from cp by key, and unknown keys are ignored. Date values are
                // bound as parameters directly, and DB parameters are not cleared first, so any
                // already present stay bound next to FECDSD_, FECHST_, FKEY_ and CONCEP_.
                var asi = 0;
                var codComN = 0;
                var favN = 0;
                var tipo = 0;
                var strFKey = "";
                var codUniN = 0;
                var vig = 0;
                var concepN = "";
                var conAnul = false;
                var conInfo = false;
                var conOtrasSuc = false;
                var bResumen = false;
                foreach (string key in cp.Keys)
                {
                    switch (key)
                    {
                        case "NUMERO_":
                            asi = E.NNInt32(cp[key]);
                            break;

                        case "COMPRO_":
                            codComN = E.NNInt32(cp[key]);
                            break;

                        case "DOCNRO_":
                            favN = E.NNInt32(cp[key]);
                            break;

                        case "TIPO_":
                            tipo = E.NNInt32(cp[key]);
                            break;

                        case "FKEY_":
                            strFKey = E.NNString(cp[key]);
                            break;

                        case "UNINEG_":
                            codUniN = E.NNInt32(cp[key]);
                            break;

                        case "VIGENCIA_":
                            vig = E.NNInt32(cp[key]);
                            break;

                        case "CONCEP_":
                            concepN = E.NNString(cp[key]);
                            break;

                        case "CONANUL_":
                            conAnul = E.NNBoolean(cp[key]);
                            break;

                        case "CONINFOR_":
                            conInfo = E.NNBoolean(cp[key]);
                            break;

                        case "CONOTRASUC_":
                            conOtrasSuc = E.NNBoolean(cp[key]);
                            break;

                        case "FECDSD_":
                            Environment.DB.AddParameter("FECDSD_", cp[key]);
                            break;

                        case "FECHST_":
                            Environment.DB.AddParameter("FECHST_", cp[key]);
                            break;

                        case "OD_":
                            bResumen = E.NNBoolean(cp[key]);
                            break;
                    }
                }

                // When neither flag is set both are assumed, which adds no TIPO_ filter later.
                // With only CONINFOR_ the filter is TIPO_ = 2, and with only CONOTRASUC_ it is
                // TIPO_ = 0.
                if (!conInfo && !conOtrasSuc)
                {
                    conInfo = true;
                    conOtrasSuc = true;
                }

                var strExclusiones = "";
                var sValor = "";
                // Exclu_Sucu lists DEPOSI_ values to exclude. At most ten are taken by
                // E.ExtractValor, each becoming AND ASIENTOS.DEPOSI_ <> n.
                if (!string.IsNullOrEmpty(E.Trim(Exclu_Sucu)))
                {
                    strExclusiones = E.Trim(Exclu_Sucu);
                    for (var i = 0; !string.IsNullOrEmpty(strExclusiones) && i <= 9; i++)
                        sValor += " AND ASIENTOS.DEPOSI_ <> " + E.NNInt32(E.ExtractValor(ref strExclusiones)).ToString();
                }

                // OD_ selects a summary: the newest 100 entries by number, descending, with no
                // further filter, since strAux stays empty in that case. ConSubTipos decides
                // whether SUBTIPO_ is read or returned as the constant 0.
                var strQ = "SELECT " + E.NNString(E.IIf(bResumen, "TOP 100 ", "")) + "ASIENTOS.NUMERO_, ASIENTOS.COMPRO_, ASIENTOS.UNINEG_, ASIENTOS.DEPOSI_, ASIENTOS.CONCEP_, ASIENTOS.TIPO_, ASIENTOS.FECHA_, ASIENTOS.ASIDEP_, ASIENTOS.ASINUM_, ASIENTOS.VIGENCIA_, ASIENTOS.MULTI_, ASIENTOS.FECING_, ASIENTOS.RESPON_, ASIENTOS.HORA_, USUARIOS.APELLIDO_, USUARIOS.NOMBRE_" + E.NNString(E.IIf(ConSubTipos, ", ASIENTOS.SUBTIPO_", ", 0 AS SUBTIPO_")) + " FROM ASIENTOS, USUARIOS WHERE ASIENTOS.RESPON_ = USUARIOS.NUMERO_" + E.NNString(E.IIf(bResumen, " ORDER BY ASIENTOS.NUMERO_ DESC", ""));

                var strAux = "";

                if (!string.IsNullOrEmpty(strFKey))
                    Environment.DB.AddParameter("FKEY_", strFKey);

                if (!string.IsNullOrEmpty(concepN))
                    Environment.DB.AddParameter("CONCEP_", concepN);

                // Full filter path, with no OD_ and no DOCNRO_: each non-zero or non-empty value
                // adds its condition, and non-root users never see entries whose responsible user
                // is root. With CONANUL_ the concept match also accepts the 'REV: ' prefix that
                // ReversarAsiento puts on reversal concepts. PRESUP_ = 0 applies unless ContaPresu
                // and TConta are both true.
                if (!bResumen && favN == 0)
                {
                    strAux = " AND ASIENTOS.NUMERO_ > 0" + E.NNString(E.IIf(Environment.Usuario.ESROOT_, "", " AND USUARIOS.ESROOT_ = 0"))
                        + E.NNString(E.IIf(asi != 0, " AND ASIENTOS.NUMERO_ = " + asi.ToString(), ""))
                        + E.NNString(E.IIf(codComN != 0, " AND ASIENTOS.COMPRO_ = " + codComN.ToString(), ""))
                        + E.NNString(E.IIf(!string.IsNullOrEmpty(strFKey), " AND ASIENTOS.FKEY_ = @FKEY_", ""))
                        + E.NNString(E.IIf(codUniN != 0, " AND ASIENTOS.UNINEG_ IN (" + codUniN.ToString() + ")", ""))
                        + E.NNString(E.IIf(tipo != 0, " AND ASIENTOS.TIPO_ = " + tipo.ToString(), ""))
                        + E.NNString(E.IIf(!string.IsNullOrEmpty(concepN), " AND (ASIENTOS.CONCEP_ LIKE @CONCEP_ + '%'" + E.NNString(E.IIf(conAnul, " OR ASIENTOS.CONCEP_ LIKE 'REV: ' + @CONCEP_ + '%')", ")")), ""))
                        + E.NNString(E.IIf(conInfo & conOtrasSuc, "", E.NNString(E.IIf(conInfo, " AND ASIENTOS.TIPO_ = 2", E.NNString(E.IIf(conOtrasSuc, " AND ASIENTOS.TIPO_ = 0", ""))))))
                        + E.NNString(E.IIf(vig != 0, " AND ASIENTOS.VIGENCIA_ = " + vig.ToString(), ""))
                        + E.NNString(E.IIf(cp.ContainsKey("FECDSD_"), " AND ASIENTOS.FECHA_ >= @FECDSD_", ""))
                        + E.NNString(E.IIf(cp.ContainsKey("FECHST_"), " AND ASIENTOS.FECHA_ <= @FECHST_", ""))
                        + E.NNString(E.IIf(!string.IsNullOrEmpty(E.Trim(Exclu_Sucu)), sValor, ""))
                        + E.NNString(E.IIf(ContaPresu & TConta, "", " AND ASIENTOS.PRESUP_ = 0"))
                        + " ORDER BY ASIENTOS.NUMERO_";
                }
                else if (!bResumen)
                {
                    // A non-zero DOCNRO_ switches to a filter of DEPOSI_ equal to that value, and
                    // number, voucher, type, concept and date keys are ignored.
                    strAux = " AND ASIENTOS.DEPOSI_ = " + favN.ToString()
                        + E.NNString(E.IIf(Environment.Usuario.ESROOT_, "", " AND USUARIOS.ESROOT_ = 0"))
                        + E.NNString(E.IIf(ContaPresu & TConta, "", " AND ASIENTOS.PRESUP_ = 0"))
                        + E.NNString(E.IIf(!string.IsNullOrEmpty(E.Trim(Exclu_Sucu)), sValor, ""))
                        + " ORDER BY ASIENTOS.NUMERO_";
                }

                return Environment.Query(strQ + strAux);

            }
            catch (Exception)
            {
                // Any error returns null instead of throwing, so callers must check for it.
                return null;
            }
        }
        /// <summary>
        /// Consultar Auto Asientos
        /// </summary>
        /// <param name="cp"></param>
        /// <returns></returns>
        public DataTable ConsultarAutoAsientos(DColection cp)
        {
            var dtRet = new DataTable();
            var strWhere = "";

            // Each key of cp adds 'AND key = @key', with the key used as a column name. With cp
            // null there is no filter, and every AUTOASIENTO row comes back ordered by ORDEN_.
            if (cp != null)
            {
                foreach (string key in cp.Keys)
                    strWhere = strWhere + " AND " + key + " = @" + key + " ";
            }

            var strQ = "SELECT * FROM AUTOASIENTO WHERE 1 = 1" + strWhere + " ORDER BY ORDEN_";

            try
            {
                // Parameters are imported from cp without clearing earlier ones.
                Environment.DB.ImportParameters(cp);
                dtRet = Environment.Query(strQ);
            }
            catch (Exception ex)
            {
                throw new Exception("Error al consultar los auto-asientos", ex);
            }

            return dtRet;
        }
        /// <summary>
        /// Consulta el Detalle de Asiento
        /// </summary>
        /// <param name="NumAsi"></param>
        /// <returns></returns>
        public DataTable ConsultarDetalleAsiento(int NumAsi)
        {
            try
            {
                // The comma join requires each line's account to exist in PLANCUENTAS, so lines
                // with an unknown account are not returned. The left join to CENTROS keeps lines
                // without a cost centre, with DESCCENCOS null. The number is an int formatted into
                // the SQL.
                var strQ = "SELECT DETASIENTOS.*, PLANCUENTAS.DESCRI_ AS DESCUENTA, CENTROS.DESCRI_ AS DESCCENCOS FROM PLANCUENTAS, DETASIENTOS Left Join CENTROS On CENTROS.NUMERO_=DETASIENTOS.CENCOS_ WHERE DETASIENTOS.CUENTA_=PLANCUENTAS.CUENTA_ AND DETASIENTOS.NUMERO_=" + NumAsi.ToString() + " ORDER BY DETASIENTOS.REGLON_";

                return Environment.Query(strQ);

            }
            catch (Exception ex)
            {
                throw new Exception("Error inesperado al consultar detalle de asiento", ex);
            }
        }
        /// <summary>
        /// Consulta Lista de tipos de retencion
        /// </summary>
        /// <returns></returns>
        public DataTable ConsultarTiposRetencion()
        {
            // Plain list ordered by number. Errors reach the caller unwrapped.
            var strQ = "SELECT NUMERO_, NOMBRE_ FROM RETENCION_TIPOS ORDER BY NUMERO_";

            return Environment.Query(strQ);
        }
        /// <summary>
        /// Consultar Plan de cuentas de Presupuesto imputables para asignación de lotes de ingresos|egresos
        /// </summary>
        /// <param name="fecDsd"></param>
        /// <param name="fecHst"></param>
        /// <param name="uniNeg"></param>
        /// <returns></returns>
        public DataTable ConsultarCuentasPresupuesto(DateTime fecDsd, DateTime fecHst, int uniNeg)
        {
            var dt = new DataTable();

            try
            {
                // Budget accounts for the given unit, where UNINEG_ 0 is accepted for any unit,
                // that pass the IMPU conditions. The date range only matters for accounts with
                // IMPU_PERI = 1.
                var strQ = "SELECT PLANCUENTAS.CUENTA_, PLANCUENTAS.DESCRI_  FROM PLANCUENTAS WHERE (su_Presupuesto = 1) AND (UNINEG_ = 0 OR UNINEG_ = @UNINEG_) AND ((IMPU1_ > 0 OR IMPU2_ > 0) OR (IMPU1_ = 0 AND IMPU2_ = 0) OR (IMPU_PERI = 1 AND FECHA_ >= @FECHADSD AND FECHA_ <= @FECHAHST))";

                Environment.DB.ClearAllParameters();

                Environment.DB.AddParameter("FECHADSD", fecDsd);
                Environment.DB.AddParameter("FECHAHST", fecHst);
                Environment.DB.AddParameter("UNINEG_", uniNeg);

                dt = Environment.Query(strQ);

            }
            catch (Exception ex)
            {
                throw new Exception("Error al consultar cuentas de presupuesto", ex);
            }

            return dt;
        }
        /// <summary>
        /// Consulta los tipos de asiento
        /// </summary>
        /// <returns></returns>
        public DataTable ConsultarTiposComprobante()
        {
            // Every COMPROBANTES row ordered by NUMERO_. Errors reach the caller unwrapped.
            var strQ = "SELECT COM.NUMERO_, COM.COMPRO_, COM.NOMBRE_ FROM COMPROBANTES COM ORDER BY NUMERO_";

            return Environment.Query(strQ);
        }
        /// <summary>
        /// Consulta det de asiento
        /// </summary>
        /// <param name="Numero"></param>
        /// <returns></returns>
        public DataTable ConsultarDetAsientoModelo(int Numero)
        {
            DataTable Dt = new DataTable();

            // The query splits MONTO_ into DEBE_ and HABER_ by TIPO_, and the loop folds it back:
            // MONTO_ receives the amount and the column that held it becomes the flag 1. Example:
            // a D line of 500 returns MONTO_ 500, DEBE_ 1 and HABER_ null.
            var strQ = "SELECT DM.NUMERO_, DM.REGLON_, DM.CENCOS_, DM.CUENTA_, IIF(DM.TIPO_='D', DM.MONTO_, NULL) AS DEBE_, IIF(DM.TIPO_='H', DM.MONTO_, NULL) AS HABER_, DM.OBSERV_, DM.MONTO_ FROM DETASIENTOSMODELOS DM WHERE DM.NUMERO_ = @NUMERO_";

            try
            {
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter("NUMERO_", Numero);
                Dt = Environment.Query(strQ);

                // Vuelvo debe||haber en una sola columna
                foreach (DataRow dr in Dt.Rows)
                {
                    // A null DEBE_ is treated as a credit line. A line whose TIPO_ is neither D
                    // nor H also ends up here, with MONTO_ set to null.
                    if (dr["DEBE_"] == DBNull.Value)
                    {
                        dr["MONTO_"] = dr["HABER_"];
                        dr["HABER_"] = 1;
                    }
                    else
                    {
                        dr["MONTO_"] = dr["DEBE_"];
                        dr["DEBE_"] = 1;
                    }
                }

            }
            catch (Exception ex)
            {
                throw new Exception("Error al consultar el detalle del asiento modelo", ex);
            }

            return Dt;
        }
        /// <summary>
        /// Obtiene el numero de movimiento de caja que concilio con MovBancos
        /// </summary>
        /// <param name="NumAsi"></param>
        /// <returns></returns>
        public long ObtenerNumeroMovimiento(int NumAsi)
        {
            try
            {
                // Returns MOVBAN_ of the ASIMOVBAN row for the entry, as GetNumber yields it. The
                // entry number is formatted into the SQL.
                var sqlQ = "SELECT ASIMOVBAN.MOVBAN_ FROM ASIMOVBAN WHERE ASIMOVBAN.ASIENT_ = " + NumAsi.ToString();
                return Environment.DB.GetNumber(sqlQ);
            }
            catch (Exception ex)
            {
                throw new Exception("Error inesperado al obtener numero de mov. caja", ex);
            }
        }
        /// <summary>
        /// Toma un asiento existente y lo reordena
        /// </summary>
        /// <param name="NumAsi"></param>
        public bool ReordenarAsiento(long NumAsi)
        {
            var Det = new DETASIENTOS(Environment);
            var dt = new DataTable();
            var i = 0;
            bool bRetorno;

            try
            {
                var strErr = "";
                // Reads the lines ordered by REGLON_ and renumbers them 1 to n, each update keyed
                // on the old number. The old numbers are distinct, ascending and at least 1, so
                // the k-th is at least k, and the new number is either unchanged or one already
                // vacated. Example: 1, 2, 5 becomes 1, 2, 3. No transaction is opened here.
                Det.Consultar(dt, "=" + NumAsi.ToString(), false, ref strErr, false, "REGLON_");

                if (dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        // Det takes the row's values through SetProperty, and only REGLON_ is
                        // changed before Modificar.
                        Det.SetProperty(dr);
                        int iReglon = Det.REGLON_;
                        i = i + 1;

                        Det.REGLON_ = E.NNInt16(i);

                        if (!Det.Modificar("=" + NumAsi.ToString() + " AND REGLON_" + " = " + iReglon.ToString()))
                            throw new Exception("Error al intentar reordenar las lineas del asiento contable");
                    }

                }
                bRetorno = true;
            }
            catch (Exception)
            {
                // Errors are replaced by a generic exception, and the original is not kept.
                throw new Exception("Error general al intentar reordenar el asiento contable");
            }

            return bRetorno;
        }
        /// <summary>
        /// Reversa un asiento
        /// </summary>
        /// <param name="numAsi"></param>
        /// <returns></returns>
        public bool ReversarAsiento(int numAsi, string concep = "", DateTime fecha = default, int tipo = 0)
        {
            var detAsi = new DETASIENTOS(Environment);
            var dt = new DataTable();
            // Creates a new entry that mirrors numAsi with every side swapped. Like GrabarAsiento,
            // it opens and commits a transaction only when none is active. On error it rolls back
            // only a transaction it opened and always throws a wrapped exception.
            var seTransaccion = Environment.DB.HayTransaccionActiva();
            var strErr = "";

            bool ret;
            try
            {
                //Si ya esta en una transaccion no hago ni Begin ni Commit
                if (!seTransaccion)
                    Environment.DB.InicioTransaccion();

                // CurrentEntry is first used to find the original, then reused as the new header,
                // so after the call it describes the reversal, not numAsi.
                CurrentEntry.NUMERO_ = numAsi;

                if (!CurrentEntry.Validar())
                    throw new Exception("No se encontro el asiento para reversar.");

                // New number. ASINUM_ follows it, and ASIDEP_ becomes the current user's deposit.
                CurrentEntry.NUMERO_ = Environment.DB.Gen_ID("ASIENTOS", 1);
                CurrentEntry.ASINUM_ = CurrentEntry.NUMERO_;
                CurrentEntry.ASIDEP_ = Environment.Usuario.DEPOSI_;
                // The default concept is 'REV: ' plus the original concept, the prefix
                // ConsultarAsientos matches under CONANUL_, and a non-empty concep replaces it.
                // The date defaults to the server date, and tipo 0 keeps the original type.
                CurrentEntry.CONCEP_ = E.NNString(E.IIf(string.IsNullOrEmpty(concep), "REV: " + CurrentEntry.CONCEP_, concep));
                CurrentEntry.FECHA_ = E.NNDate(E.IIf(fecha != default, fecha, Environment.FechaServer()));
                CurrentEntry.TIPO_ = E.NNInt16(E.IIf(tipo == 0, CurrentEntry.TIPO_, tipo));

                if (!CurrentEntry.Agregar(false, ref strErr))
                    throw new Exception("Error general al intentar grabar el reverso de asiento.", new Exception(strErr));

                // The original's lines are read ordered by REGLON_ and copied one by one.
                detAsi.Consultar(dt, "=" + numAsi.ToString(), false, ref strErr, false, "REGLON_");

                var intRegln = 0;
                // An original with no lines still gets a reversal header without lines.
                if (dt.Rows.Count > 0)
                {
                    foreach (DataRow dr in dt.Rows)
                    {
                        detAsi.SetProperty(dr);

                        // Each loaded line is validated before it is moved to the new entry.
                        if (!detAsi.Validar())
                            throw new Exception("No se encontro detalle del asiento a reversar.");

                        intRegln = intRegln + 1;

                        // D becomes H, and any other value, H included, becomes D. Each line gets
                        // the new concept as its observation, the new NUMERO_ and numbers 1 to n.
                        detAsi.TIPO_ = E.NNString(E.IIf(detAsi.TIPO_ == "D", "H", "D"));
                        detAsi.OBSERV_ = CurrentEntry.CONCEP_;
                        detAsi.NUMERO_ = CurrentEntry.NUMERO_;
                        detAsi.REGLON_ = E.NNInt16(intRegln);

                        if (!detAsi.Agregar(false, ref strErr))
                            throw new Exception("Error general al intentar grabar el detalle reverso de asiento.", new Exception(strErr));
                    }//End For
                }

                ret = true;

                if (!seTransaccion)
                    Environment.DB.FinTransaccion();

            }
            catch (Exception ex)
            {
                if (!seTransaccion)
                    Environment.DB.RollbackTransaccion();

                throw new Exception("Error General al reversar el asiento.", ex);
            }

            return ret;
        }
        /// <summary>
        /// Consulta indices
        /// </summary>
        /// <param name="filtros"></param>
        /// <returns></returns>
        public DataTable ConsultarIndices(DColection filtros)
        {
            // Only NUMERO_ and DESCRI_ of INDICES are selected. An index with several matching
            // REF2 rows appears once per match, because of the left join.
            var query = "SELECT IND.NUMERO_, IND.DESCRI_ FROM INDICES IND";
            var strRfDateDesde = "";
            var strRfDateHasta = "";
            var strRfPeriodo = "";
            var strRfProyeccion = "";

            try
            {
                // Only the four RF_ keys are read, and others are ignored.
                foreach (string key in filtros.Keys)
                {
                    switch (key)
                    {
                        case "RF_DATE_DESDE":
                            strRfDateDesde = E.NNString(filtros[key]);
                            break;

                        case "RF_DATE_HASTA":
                            strRfDateHasta = E.NNString(filtros[key]);
                            break;

                        case "RF_PERIODO":
                            strRfPeriodo = E.NNString(filtros[key]);
                            break;

                        case "RF_PROYECCION":
                            strRfProyeccion = E.NNString(filtros[key]);
                            break;
                    }
                }

                Environment.DB.ClearAllParameters();
                // Dates are bound as strings after trimming spaces and single quotes, so plain and
                // quoted values are both accepted.
                Environment.DB.AddParameter("RFDSD", strRfDateDesde.Trim().Trim('\''));
                Environment.DB.AddParameter("RFHST", strRfDateHasta.Trim().Trim('\''));
                // Period and projection lists become numbered parameters through ParametrosLista.
                // An empty list becomes the literal NULL, and IN (NULL) matches no row, so REF2
                // then joins nothing.
                var strPeriodos = ParametrosLista("RFPER", strRfPeriodo);
                var strProyecciones = ParametrosLista("RFPRY", strRfProyeccion);
                if (string.IsNullOrEmpty(strPeriodos))
                    strPeriodos = "NULL";
                if (string.IsNullOrEmpty(strProyecciones))
                    strProyecciones = "NULL";

                var strRef = " LEFT JOIN (SELECT REF_INDIC_INDICES, SUM(REF_INDIC_VALORMAT) AS REF_INDIC_VALORMAT FROM REF_INDIC WHERE REF_INDIC_FECHA >= @RFDSD AND REF_INDIC_FECHA <= @RFHST GROUP BY REF_INDIC_INDICES) REF ON IND.NUMERO_ = REF.REF_INDIC_INDICES";

                strRef = strRef + " LEFT JOIN (SELECT REF_INDIC_FECHA, REF_INDIC_VALORMAT, REF_INDIC_PERIODO, REF_INDIC_PROYECCION, REF_INDIC_INDICES FROM REF_INDIC WHERE REF_INDIC_PERIODO IN(" + strPeriodos + ") AND REF_INDIC_PROYECCION IN (" + strProyecciones + ")) REF2 ON IND.NUMERO_ = REF2.REF_INDIC_INDICES";

                return Environment.Query(query + strRef);
            }
            catch (Exception ex)
            {
                throw new Exception("Error al obtener indices", ex);
            }
        }

        /// <summary>
        /// ConsultarBalance
        /// </summary>
        /// <returns></returns>
        public DataTable ConsultarBalance(DColection cp)
        {
            try
            {
                // Filters are read from cp by key, and unknown keys are ignored.
                var UNINEGN = "";
                var CUENTAN = "";
                var FECDSDN = new DateTime();
                var FECHSTN = new DateTime();
                var MONEDA = "";
                var DETALLADO = false;
                var TCONTA = false;
                var INFORMES = false;
                var TIPOPRESUP = "";
                var bResumen = false;

                foreach (string key in cp.Keys)
                {
                    switch (key)
                    {
                        case "UNINEG_":
                            UNINEGN = E.NNString(cp[key]);
                            break;

                        case "CUENTA_":
                            CUENTAN = E.NNString(cp[key]);
                            break;

                        case "FECDSD_":
                            FECDSDN = E.NNDateTime(cp[key]);
                            break;

                        case "FECHST_":
                            FECHSTN = E.NNDateTime(cp[key]);
                            break;

                        case "MONEDA_":
                            MONEDA = E.NNString(cp[key]);
                            break;

                        case "DETALLADO_":
                            DETALLADO = E.NNBoolean(cp[key]);
                            break;

                        case "TCONTA_":
                            TCONTA = E.NNBoolean(cp[key]);
                            break;

                        case "INFORMES_":
                            INFORMES = E.NNBoolean(cp[key]);
                            break;

                        case "TIPOPRESUP_":
                            TIPOPRESUP = E.NNString(cp[key]);
                            break;

                        case "OD_":
                            bResumen = E.NNBoolean(cp[key]);
                            break;
                    }
                }


                // Every plan account joined to its CLACUE row by first character, with NIVEL_ not
                // above the class level, becomes a result row with zero totals before any movement
                // is read.
                var strQPlac = "SELECT PC.CUENTA_, PC.DESCRI_, PC.ACTIVO_, PC.RESUL_, PC.COEFI, PC.COMENT1_, PC.COMENT2_, PC.COMENT3_, PC.NIVEL_, CLACUE.DESCRI_ AS DESMAYOR FROM PLANCUENTAS AS PC, CLACUE WHERE LEFT(PC.CUENTA_, 1) = CLACUE.NIVEL_ AND PC.NIVEL_ <= CLACUE.NIVEL_ ORDER BY PC.CUENTA_";
                var dt1 = Environment.Query(strQPlac);

                // The result table is built in memory: TOT1 collects debits, TOT2 credits and
                // RESULTADO_ their difference. PORC and TOT3 are created and not filled here.
                var dtView = new DataTable();
                dtView.Columns.Add("CUENTA_");
                dtView.Columns.Add("DESCRI_");
                dtView.Columns.Add("TOT1", Type.GetType("System.Decimal"));
                dtView.Columns.Add("TOT2", Type.GetType("System.Decimal"));
                dtView.Columns.Add("RESULTADO_", Type.GetType("System.Decimal"));
                dtView.Columns.Add("NIVEL_", Type.GetType("System.Int32"));
                dtView.Columns.Add("COMENT1_");
                dtView.Columns.Add("COMENT2_");
                dtView.Columns.Add("RESUL_", Type.GetType("System.Int32"));
                dtView.Columns.Add("COEFI", Type.GetType("System.Decimal"));
                dtView.Columns.Add("COMENT3_", Type.GetType("System.Decimal"));
                dtView.Columns.Add("ACTIVO_", Type.GetType("System.Int32"));
                dtView.Columns.Add("PORC", Type.GetType("System.Decimal"));
                dtView.Columns.Add("TOT3", Type.GetType("System.Decimal"));

                foreach (DataRow dr in dt1.Rows)
                {
                    var drNew = dtView.NewRow();
                    drNew["CUENTA_"] = dr["CUENTA_"];
                    drNew["DESCRI_"] = dr["DESCRI_"];
                    drNew["TOT1"] = 0;
                    drNew["TOT2"] = 0;
                    drNew["RESULTADO_"] = 0;
                    drNew["NIVEL_"] = dr["NIVEL_"];
                    drNew["COMENT1_"] = dr["COMENT1_"];
                    drNew["COMENT2_"] = dr["COMENT2_"];
                    drNew["RESUL_"] = dr["RESUL_"];
                    drNew["COEFI"] = dr["COEFI"];
                    drNew["COMENT3_"] = dr["COMENT3_"];
                    drNew["ACTIVO_"] = dr["ACTIVO_"];

                    dtView.Rows.Add(drNew);
                }

                // Budget selector: TCONTA_ together with INFORMES_ gives -2, which drops the
                // PRESUP_ filter; INFORMES_ alone gives 1; otherwise 0, so by default only
                // non-budget entries count.
                var iTipoPresup = E.NNInt32(E.IIf(TCONTA & INFORMES, -2, E.NNInt32(E.IIf(INFORMES, 1, 0))));

                // All seven parameters are bound even when the query does not use some of them.
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter("FECHDSD", FECDSDN);
                Environment.DB.AddParameter("FECHHST", FECHSTN);
                Environment.DB.AddParameter("UNINEG", UNINEGN);
                Environment.DB.AddParameter("CUENTA_", CUENTAN);
                Environment.DB.AddParameter("MONEDA_", MONEDA);
                Environment.DB.AddParameter("TBALPRES_", iTipoPresup);
                Environment.DB.AddParameter("TIPOPRESUP_", TIPOPRESUP);

                // OD_ limits the movement rows to 100. DETALLADO_ adds entry number, date and
                // concept and excludes type 4 entries. Non-root users only see units returned by
                // FUNC_DESCRIPCION_COLUMN('UNINEG_'). The account filter is a prefix match.
                var strQConBal1 = "SELECT " + E.NNString(E.IIf(bResumen, "TOP 100 ", "")) + "DETASIENTOS.CUENTA_, DETASIENTOS.TIPO_, DETASIENTOS.MONTO_, "
                    + E.NNString(E.IIf(DETALLADO, "ASIENTOS.NUMERO_, ASIENTOS.FECHA_, ASIENTOS.CONCEP_", "0 AS NUMERO_, NULL AS FECHA_, '' AS CONCEP_"))
                    + " FROM ASIENTOS, DETASIENTOS WHERE ASIENTOS.NUMERO_ = DETASIENTOS.NUMERO_"
                    + E.NNString(E.IIf(Environment.Usuario.ESROOT_, "", " AND ASIENTOS.UNINEG_ IN (SELECT Valor FROM FUNC_DESCRIPCION_COLUMN('UNINEG_'))"))
                    + E.NNString(E.IIf(cp.ContainsKey("FECDSD_"), " AND ASIENTOS.FECHA_ >= @FECHDSD", ""))
                    + E.NNString(E.IIf(cp.ContainsKey("FECHST_"), " AND ASIENTOS.FECHA_ <= @FECHHST", ""))
                    + E.NNString(E.IIf(!string.IsNullOrEmpty(UNINEGN), " AND ASIENTOS.UNINEG_ = @UNINEG", ""))
                    + E.NNString(E.IIf(!string.IsNullOrEmpty(CUENTAN), " AND DETASIENTOS.CUENTA_ LIKE @CUENTA_ + '%'", ""))
                    + E.NNString(E.IIf(!string.IsNullOrEmpty(MONEDA), " AND ASIENTOS.MONEDA_ = @MONEDA_", ""))
                    + E.NNString(E.IIf(DETALLADO, " AND ASIENTOS.TIPO_ <> 4", ""))
                    + E.NNString(E.IIf(!string.IsNullOrEmpty(TIPOPRESUP), " AND ASIENTOS.CONCEP_ LIKE @TIPOPRESUP_ + '%'", ""))
                    + E.NNString(E.IIf(iTipoPresup != -2, " AND ASIENTOS.PRESUP_ = @TBALPRES_", ""))
                    + " ORDER BY DETASIENTOS.CUENTA_";

                var dt2 = Environment.Query(strQConBal1);

                // dv and dtView.DefaultView are the same view object, so setting RowFilter through
                // either one changes what the next loop over dv visits.
                var dv = dtView.DefaultView;

                string aCue;


                // Each movement is added to the plan rows whose code equals its first 1, 3, 5 or 8
                // characters and to its own account. Example: D 100 on account 110101001002 adds
                // 100 to TOT1 of rows 1, 110, 11010, 11010100 and 110101001002 where they exist,
                // and recomputes RESULTADO_ for each. A prefix without a plan row adds nothing.
                foreach (DataRow dr in dt2.Rows)
                {
                    aCue = E.NNString(dr["CUENTA_"]);
                    dv.RowFilter = "CUENTA_ = '" + E.Left(aCue, 1) + "'";
                    foreach (DataRowView drv in dv)
                    {
                        if (E.NNString(dr["TIPO_"]) == "D")
                            drv["TOT1"] = E.NNDecimal(drv["TOT1"]) + E.NNDecimal(dr["MONTO_"]);

                        if (E.NNString(dr["TIPO_"]) == "H")
                            drv["TOT2"] = E.NNDecimal(drv["TOT2"]) + E.NNDecimal(dr["MONTO_"]);

                        drv["RESULTADO_"] = E.NNDecimal(drv["TOT1"]) - E.NNDecimal(drv["TOT2"]);

                    }

                    dtView.DefaultView.RowFilter = "CUENTA_ = '" + E.Left(aCue, 3) + "'";
                    foreach (DataRowView drv in dv)
                    {
                        if (E.NNString(dr["TIPO_"]) == "D")
                            drv["TOT1"] = E.NNDecimal(drv["TOT1"]) + E.NNDecimal(dr["MONTO_"]);

                        if (E.NNString(dr["TIPO_"]) == "H")
                            drv["TOT2"] = E.NNDecimal(drv["TOT2"]) + E.NNDecimal(dr["MONTO_"]);

                        drv["RESULTADO_"] = E.NNDecimal(drv["TOT1"]) - E.NNDecimal(drv["TOT2"]);
                    }


                    dtView.DefaultView.RowFilter = "CUENTA_ = '" + E.Left(aCue, 5) + "'";
                    foreach (DataRowView drv in dv)
                    {
                        if (E.NNString(dr["TIPO_"]) == "D")
                            drv["TOT1"] = E.NNDecimal(drv["TOT1"]) + E.NNDecimal(dr["MONTO_"]);

                        if (E.NNString(dr["TIPO_"]) == "H")
                            drv["TOT2"] = E.NNDecimal(drv["TOT2"]) + E.NNDecimal(dr["MONTO_"]);

                        drv["RESULTADO_"] = E.NNDecimal(drv["TOT1"]) - E.NNDecimal(drv["TOT2"]);
                    }

                    dtView.DefaultView.RowFilter = "CUENTA_ = '" + E.Left(aCue, 8) + "'";
                    foreach (DataRowView drv in dv)
                    {
                        if (E.NNString(dr["TIPO_"]) == "D")
                            drv["TOT1"] = E.NNDecimal(drv["TOT1"]) + E.NNDecimal(dr["MONTO_"]);

                        if (E.NNString(dr["TIPO_"]) == "H")
                            drv["TOT2"] = E.NNDecimal(drv["TOT2"]) + E.NNDecimal(dr["MONTO_"]);

                        drv["RESULTADO_"] = E.NNDecimal(drv["TOT1"]) - E.NNDecimal(drv["TOT2"]);
                    }

                    dtView.DefaultView.RowFilter = "CUENTA_ = '" + aCue + "'";
                    foreach (DataRowView drv in dv)
                    {
                        if (E.NNString(dr["TIPO_"]) == "D")
                            drv["TOT1"] = E.NNDecimal(drv["TOT1"]) + E.NNDecimal(dr["MONTO_"]);

                        if (E.NNString(dr["TIPO_"]) == "H")
                            drv["TOT2"] = E.NNDecimal(drv["TOT2"]) + E.NNDecimal(dr["MONTO_"]);

                        drv["RESULTADO_"] = E.NNDecimal(drv["TOT1"]) - E.NNDecimal(drv["TOT2"]);
                    }

                }


                return dtView;
            }
            catch (Exception)
            {
                // Any error returns null instead of throwing.
                return null;
            }

        }

        /// <summary>
        /// Consulta Libro Diario
        /// </summary>
        /// <param name="cp"></param>
        /// <returns></returns>
        public DataTable ConsultarLibroDiario(DColection cp)
        {
            try
            {
                // Filters are read from cp by key, and unknown keys are ignored.
                var strUniNeg = "";
                int codComN = 0;
                var feChdsd = "";
                var feChHst = "";
                var codUniN = 0;
                var codPry = 0;
                var bPagDsd = false;
                var bPresp = false;
                var ounIdad = 0;
                var bPrcFac = false;
                var bVampos = false;
                var bOpenQ = false;
                var bResumen = false;


                foreach (string key in cp.Keys)
                {
                    switch (key)
                    {
                        case "UNINEG_":
                            // The unit is embedded as a quoted string with single quotes doubled.
                            strUniNeg = "'" + E.NNString(cp[key]).Replace("'", "''") + "'";
                            break;

                        case "COMPRO_":
                            codComN = E.NNInt32(cp[key]);
                            break;

                        case "FECDSD_":
                            // Dates enter the SQL as 'yyyyMMdd' literals. Missing ones default
                            // below to '19000101' and '20991231'.
                            feChdsd = "'" + E.NNDateTime(cp[key]).Date.ToString("yyyyMMdd") + "'";
                            break;

                        case "FECHST_":
                            feChHst = "'" + E.NNDateTime(cp[key]).Date.ToString("yyyyMMdd") + "'";
                            break;

                        case "UNINT_":
                            codUniN = E.NNInt32(cp[key]);
                            break;

                        case "PROYECT_":
                            codPry = E.NNInt32(cp[key]);
                            break;

                        case "TOTAGRUI_":
                            bPagDsd = E.NNBoolean(cp[key]);
                            break;

                        case "PRESUP_":
                            bPresp = E.NNBoolean(cp[key]);
                            break;

                        case "FOKANUL_":
                            ounIdad = E.NNInt32(cp[key]);
                            break;

                        case "PREFACONT_":
                            bPrcFac = E.NNBoolean(cp[key]);
                            break;

                        case "VAMPOS_":
                            bVampos = E.NNBoolean(cp[key]);
                            break;

                        case "EJEACT_":
                            bOpenQ = E.NNBoolean(cp[key]);
                            break;

                        case "OD_":
                            bResumen = E.NNBoolean(cp[key]);
                            break;
                    }
                }

                // EJEACT_ becomes the literal 1 or 0 passed to the function.
                var strXSql = E.NNString(E.IIf(bOpenQ, "1", "0"));

                feChdsd = E.NNString(E.IIf(string.IsNullOrEmpty(feChdsd), "'19000101'", feChdsd));
                feChHst = E.NNString(E.IIf(string.IsNullOrEmpty(feChHst), "'20991231'", feChHst));

                if (string.IsNullOrEmpty(strUniNeg))
                    strUniNeg = "0";

                // UNIDAD_ is FOKANUL_ minus one, added as a constant column. Without the key it is
                // -1.
                var ous = (decimal)(ounIdad - 1);

                // Function arguments, in order: from, to, TOTAGRUI_ flag, UNINT_, PROYECT_,
                // COMPRO_, then either three NULLs (VAMPOS_ together with EJEACT_) or the EJEACT_
                // flag, the unit literal and the PREFACONT_ flag. PRESUP_ selects the budget
                // variant of the function.
                var strQFinal = "SELECT " + E.NNString(E.IIf(bResumen, "TOP 100 ", "")) + "*, " + E.NNString(ous) + " AS UNIDAD_ FROM "
                    + E.NNString(E.IIf(bPresp, "FUNC_LIBRODIARIO_PRESUP", "FUNC_LIBRODIARIO"))
                    + "(" + feChdsd + "," + feChHst + "," + E.NNString(E.IIf(!bPagDsd, "0", "1")) + "," + codUniN.ToString() + "," + codPry.ToString() + "," + codComN.ToString() + ","
                    + E.NNString(E.IIf(bVampos & bOpenQ, "NULL,NULL,NULL", strXSql + "," + strUniNeg + "," + E.NNString(E.IIf(bPrcFac, "1", "0")))) + ")";

                // The root filter applies only to the full listing. The OD_ summary returns the
                // first 100 rows without it.
                if (!bResumen)
                    strQFinal = strQFinal + " WHERE 1 = 1" + E.NNString(E.IIf(Environment.Usuario.ESROOT_, "", " AND RESPON_ IN (SELECT NUMERO_ FROM USUARIOS WHERE ESROOT_ = 0)"));

                // cp is imported as parameters as well, although the statement itself uses
                // literals.
                Environment.DB.ImportParameters(cp);
                return Environment.Query(strQFinal);
            }
            catch (Exception)
            {
                // Any error returns null instead of throwing.
                return null;
            }
        }
        /// <summary>
        /// Get IVA
        /// </summary>
        /// <param name="cp"></param>
        /// <returns></returns>
        public DataTable ConsultarIVA(DColection cp, int TipoCom)
        {
            // Keys are parsed outside any try, and errors reach the caller unwrapped.
            var strUniNeg = "";
            bool bLibro = false;
            var strProv = "";
            var strFokAnul = "";
            var strFiltroSuc = "";
            bool bAnulado = false;
            var dsd = "";
            var hst = "";
            bool bResumen = false;
            foreach (string key in cp.Keys)
            {
                switch (key)
                {
                    case "UNINEG_":
                        strUniNeg = E.NNString(cp[key]);
                        break;

                    case "ES_LIBRO_":
                        bLibro = E.NNBoolean(E.NNString(cp[key]));
                        break;

                    case "PROVNRO_":
                        strProv = E.NNString(cp[key]);
                        break;

                    case "FOKANUL_":
                        strFokAnul = E.NNString(cp[key]);
                        break;

                    case "SUCURSALES_":
                        strFiltroSuc = E.NNString(cp[key]);
                        break;

                    case "ANULADO":
                        bAnulado = E.NNBoolean(cp[key]);
                        break;

                    case "FECDSD_":
                        dsd = "'" + E.NNDateTime(cp[key]).Date.ToString("yyyyMMdd") + "'";
                        break;

                    case "FECHST_":
                        hst = "'" + E.NNDateTime(cp[key]).Date.ToString("yyyyMMdd") + "'";
                        break;

                    case "OD_":
                        bResumen = E.NNBoolean(cp[key]);
                        break;
                }
            }

            var strWhereTpoCom = "";
            // SUCURSALES_ accepts ';' or ',' as separators. Each value is padded to four digits
            // and quoted, and the last comma is removed. Example: 1;12 gives IN('0001', '0012' ).
            if (!string.IsNullOrEmpty(strFiltroSuc))
            {
                var aSuc = strFiltroSuc.Replace(";", ",").Split(new char[] { ',' });
                strFiltroSuc = "";
                foreach (string d in aSuc)
                    strFiltroSuc = strFiltroSuc + "'" + E.NNInt32(d).ToString("0000") + "', ";

                strFiltroSuc = strFiltroSuc.Remove(strFiltroSuc.LastIndexOf(','), 1);
                strWhereTpoCom = "SUBSTRING(CONEXT_, 1, 4) IN(" + strFiltroSuc + ")";
            }

            var strTop = (bResumen ? "TOP 100 " : "");

            // Arguments shared by all three functions: TipoCom, from, to (NULL when missing),
            // unit, provider, 1 or 0 for ANULADO, and a trailing 0.
            var strArgs = TipoCom.ToString() + "," + E.NNString(E.IIf(string.IsNullOrEmpty(dsd), "NULL", dsd)) + "," + E.NNString(E.IIf(string.IsNullOrEmpty(hst), "NULL", hst)) + "," + E.NNInt32(strUniNeg).ToString() + "," + E.NNInt32(strProv).ToString() + "," + E.NNString(E.IIf(bAnulado, "1", "0")) + ",0";

            // The branch filter and the non-root restriction apply to the book and detail queries,
            // not to the rate list.
            var strWQ = " WHERE 1 = 1" + E.NNString(E.IIf(!string.IsNullOrEmpty(strWhereTpoCom), " AND " + strWhereTpoCom, "")) + E.NNString(E.IIf(Environment.Usuario.ESROOT_, "", " AND RESPON_ IN (SELECT NUMERO_ FROM USUARIOS WHERE ESROOT_ = 0)"));

            var strOQ = " ORDER BY FECHA_, NUMERO_, COMPRO_, DOCNRO_";

            // ES_LIBRO_ returns the book function directly. Otherwise rates and detail are merged
            // into one row per document with per-rate columns.
            if (bLibro)
                return Environment.Query("SELECT " + strTop + "* FROM FUNC_IVA_LIBRO(" + strArgs + ") AS IVA" + strWQ + strOQ);

            // With OD_ each of these queries is capped at 100 rows.
            var dtAlicuotas = Environment.Query("SELECT " + strTop + "* FROM FUNC_IVA_ALICUOTAS(" + strArgs + ") AS IVA ORDER BY COEFICIENCIA_");
            var dtDetalle = Environment.Query("SELECT " + strTop + "* FROM FUNC_IVA_DETALLE(" + strArgs + ") AS IVA" + strWQ + strOQ);

            return ArmarTablaIVADetallado(dtAlicuotas, dtDetalle);
        }

        /// <summary>
        /// Consultar Resumen IVA
        /// </summary>
        /// <param name="cp"></param>
        /// <param name="sumarizado"></param>
        /// <returns></returns>
        public DataSet ConsultarResumenIVA(DColection cp, bool sumarizado = true)
        {
            var dstRetorno = new DataSet();

            var dtAlicuotas = new DataTable();
            var dtCabecera = new DataTable();
            var dtDetalle = new DataTable();

            // Builds a printable VAT summary as a DataSet with ALICUOTAS (label and amount rows,
            // all strings) and CABECERA (period, document type name and user).
            var TipoCom = 0;
            var uniNeg = 0;
            var provNro = 0;
            var strSaleDesdeTemp = "";
            var strSaleHastaTemp = "";
            var strProvNumList = "";
            var soloAnulados = false;
            var isV2 = false;

            foreach (string key in cp.Keys)
            {
                switch (key)
                {
                    case "TIPODOCUMENTO":
                        TipoCom = E.NNInt32(cp[key]);
                        break;

                    case "UNINEG_":
                        uniNeg = E.NNInt32(cp[key]);
                        break;

                    case "PROVNRO_":
                        provNro = E.NNInt32(cp[key]);
                        break;

                    case "ANULADO":
                        soloAnulados = E.NNBoolean(cp[key]);
                        break;

                    case "PROVNRO_LIST":
                        strProvNumList = E.NNString(cp[key]);
                        break;

                    case "FECDSD_":
                        strSaleDesdeTemp = E.NNDateTime(cp[key]).Date.ToString("yyyyMMdd");
                        break;

                    case "FECHST_":
                        strSaleHastaTemp = E.NNDateTime(cp[key]).Date.ToString("yyyyMMdd");
                        break;

                    // OD_ forces document type 1 and a range from the first day of the current
                    // year to today. Keys the dictionary yields later can replace those values, so
                    // the outcome depends on key order.
                    case "OD_":
                        isV2 = E.NNBoolean(cp[key]);
                        TipoCom = 1;
                        strSaleDesdeTemp = new DateTime(E.Now().Year, 1, 1).Date.ToString("yyyyMMdd");
                        strSaleHastaTemp = E.Now().Date.ToString("yyyyMMdd");
                        break;
                }
            }

            try
            {
                dtAlicuotas = new DataTable();
                // Every column is a string defaulting to empty, because the table mixes titles
                // with N2-formatted amounts.
                foreach (var col in new[] { "DESCRIPCION", "GRAVADO", "NOGRAVADO", "CONTRIB", "IMPINTERNOS", "PERCIIBB", "PERCMUNI", "EXENTO", "TOTAL" })
                    dtAlicuotas.Columns.Add(col, System.Type.GetType("System.String")).DefaultValue = "";

                // Seven label rows per rate, one per suffix. Rows are located later by
                // DESCRIPCION, so the label text built in both loops must match.
                var aSufijos = new[] { "% Conceptos", "% Neto", "% IVA", "% Percepciones", "% Imp. Internos", "% Total", "% " };

                TIPOCOM TIPOC;
                DataRow drFila, drNu;
                // Summarised mode makes one pass over all rows. Otherwise pass 1 takes EXENTO_ = 1
                // rows labelled ' Exento' and pass 2 takes EXENTO_ = 0 rows labelled ' No
                // Gravado', each pass ending in its own TOTAL GENERAL row.
                var iVueltas = E.NNInt32(E.IIf(sumarizado, 1, 2));
                for (var i = 1; i <= iVueltas; i++)
                {
                    var tx = E.NNString(E.IIf(sumarizado, "", E.NNString(E.IIf(i == 1, " Exento", " No Gravado"))));
                    var sqlQ = "SELECT " + E.NNString(E.IIf(isV2, "TOP 100 ", "")) + "* FROM FUNC_RESUMEN_IVA(@TIPOCOM_, @FECDSD, @FECHST, @UNINEG, @PROVNRO_, @ANULADO, @PROVLIST) WHERE 1 = 1" + E.NNString(E.IIf(!sumarizado, " AND " + E.NNString(E.IIf(i == 1, "EXENTO_ = 1", "EXENTO_ = 0")), "")) + " ORDER BY PORCENTAJEIVA_";

                    // Parameters are rebuilt for every pass.
                    Environment.DB.ClearAllParameters();
                    Environment.DB.AddParameter("TIPOCOM_", TipoCom);
                    Environment.DB.AddParameter("FECDSD", strSaleDesdeTemp);
                    Environment.DB.AddParameter("FECHST", strSaleHastaTemp);
                    Environment.DB.AddParameter("UNINEG", uniNeg);
                    Environment.DB.AddParameter("PROVNRO_", provNro);
                    Environment.DB.AddParameter("ANULADO", soloAnulados);
                    Environment.DB.AddParameter("PROVLIST", strProvNumList);

                    dtDetalle = Environment.Query(sqlQ);

                    if (dtDetalle.Rows.Count > 0)
                    {
                        // Starting at MinusOne makes the first rate always create its label rows.
                        // Equal rates arrive together because the query orders by PORCENTAJEIVA_.
                        // Each new rate adds tx + rate + '% Conceptos' through tx + rate + '% '.
                        var nPorc = decimal.MinusOne;

                        // Una fila de titulos y una por cada concepto para cada alicuota
                        foreach (DataRow drAli in dtDetalle.Rows)
                        {
                            if (nPorc != E.NNDecimal(drAli["PORCENTAJEIVA_"]))
                            {
                                nPorc = E.NNDecimal(drAli["PORCENTAJEIVA_"]);
                                foreach (var suf in aSufijos)
                                {
                                    drFila = dtAlicuotas.NewRow();
                                    drFila["DESCRIPCION"] = tx + E.NNString(nPorc) + suf;
                                    dtAlicuotas.Rows.Add(drFila);
                                }
                            }
                        }

                        decimal dblNeto = 0, dblIva = 0, dblPerc = 0, dblImpInt = 0, dblTot = 0;
                        var totales = new decimal[7];
                        // Second loop: the running sums per rate restart when the rate changes.
                        // Each row rewrites the title row and writes its own amount in the column
                        // chosen by TOTFORM_, while TOTAL shows the running sum for that rate.
                        nPorc = 0;

                        foreach (DataRow drAli in dtDetalle.Rows)
                        {
                            if (nPorc != E.NNDecimal(drAli["PORCENTAJEIVA_"]))
                            {
                                nPorc = E.NNDecimal(drAli["PORCENTAJEIVA_"]);
                                dblNeto = 0;
                                dblIva = 0;
                                dblPerc = 0;
                                dblImpInt = 0;
                                dblTot = 0;
                            }

                            var strFiltro = "DESCRIPCION = '" + tx + nPorc.ToString();
                            var totForm = E.NNInt32(drAli["TOTFORM_"]);

                            // Select returns the label row created in the first loop, and [0]
                            // requires that row to exist.
                            drFila = dtAlicuotas.Select(strFiltro + aSufijos[0] + "'")[0];
                            drFila["GRAVADO"] = "Gravado";
                            drFila["NOGRAVADO"] = "No Gravado";
                            drFila["CONTRIB"] = "Cont. Tributaria";
                            drFila["IMPINTERNOS"] = "Imp. Internos";
                            drFila["PERCIIBB"] = "Perc. IIBB";
                            drFila["PERCMUNI"] = "Perc. Munic.";
                            drFila["EXENTO"] = "Exento";
                            drFila["TOTAL"] = "Total";

                            var dblValor = E.NNDecimal(drAli["NETO_"]);
                            dblNeto += dblValor;
                            drFila = dtAlicuotas.Select(strFiltro + aSufijos[1] + "'")[0];
                            drFila["TOTAL"] = dblNeto.ToString("N2");
                            AsignarImporteIVA(drFila, totForm, dblValor, totales, true);

                            dblValor = E.NNDecimal(drAli["IVA_"]);
                            dblIva += dblValor;
                            drFila = dtAlicuotas.Select(strFiltro + aSufijos[2] + "'")[0];
                            drFila["TOTAL"] = dblIva.ToString("N2");
                            AsignarImporteIVA(drFila, totForm, dblValor, totales, true);

                            dblValor = E.NNDecimal(drAli["PERCEP_"]);
                            dblPerc += dblValor;
                            drFila = dtAlicuotas.Select(strFiltro + aSufijos[3] + "'")[0];
                            drFila["TOTAL"] = dblPerc.ToString("N2");
                            AsignarImporteIVA(drFila, totForm, dblValor, totales, true);

                            dblValor = E.NNDecimal(drAli["IMPINT_"]);
                            dblImpInt += dblValor;
                            drFila = dtAlicuotas.Select(strFiltro + aSufijos[4] + "'")[0];
                            drFila["TOTAL"] = dblImpInt.ToString("N2");
                            AsignarImporteIVA(drFila, totForm, dblValor, totales, true);

                            dblValor = E.NNDecimal(drAli["TOTAL_"]);
                            dblTot += dblValor;
                            drFila = dtAlicuotas.Select(strFiltro + aSufijos[5] + "'")[0];
                            drFila["TOTAL"] = dblTot.ToString("N2");
                            // The total row passes acumula false, so totales sums net, VAT,
                            // perception and internal tax amounts but never document totals.
                            AsignarImporteIVA(drFila, totForm, dblValor, totales, false);
                        }

                        // TOTAL GENERAL adds all seven slots of totales. The slot order follows
                        // ColumnasAlicuota, so slot 1 is EXENTO.
                        drFila = dtAlicuotas.NewRow();
                        drFila["DESCRIPCION"] = "TOTAL GENERAL";
                        drFila["GRAVADO"] = totales[0].ToString("N2");
                        drFila["NOGRAVADO"] = totales[2].ToString("N2");
                        drFila["CONTRIB"] = totales[3].ToString("N2");
                        drFila["IMPINTERNOS"] = totales[4].ToString("N2");
                        drFila["PERCIIBB"] = totales[5].ToString("N2");
                        drFila["PERCMUNI"] = totales[6].ToString("N2");
                        drFila["EXENTO"] = totales[1].ToString("N2");
                        drFila["TOTAL"] = (totales[0] + totales[1] + totales[2] + totales[3] + totales[4] + totales[5] + totales[6]).ToString("N2");

                        dtAlicuotas.Rows.Add(drFila);
                    }
                }

                dtCabecera.Columns.Add("FECDSD_");
                dtCabecera.Columns.Add("FECHST_");
                dtCabecera.Columns.Add("DESCRIPCION_DOC");
                dtCabecera.Columns.Add("USUARIO");

                // Validar is called to fill the document type, whose NOMBRE_ goes into the header.
                TIPOC = new TIPOCOM(Environment) { NUMERO_ = E.NNInt16(TipoCom) };
                TIPOC.Validar();

                drNu = dtCabecera.NewRow();
                drNu["FECDSD_"] = strSaleDesdeTemp;
                drNu["FECHST_"] = strSaleHastaTemp;
                drNu["DESCRIPCION_DOC"] = TIPOC.NOMBRE_;
                drNu["USUARIO"] = Environment.Usuario.NOMBRE_;
                dtCabecera.Rows.Add(drNu);
            }
            catch (Exception ex)
            {
                // Wrapped with the inner exception kept. The table names are set only on success.
                throw new Exception("Error al consultar resumen de IVA", ex);
            }

            // The table names are the keys by which consumers find the tables in the DataSet.
            dtAlicuotas.TableName = "ALICUOTAS";
            dtCabecera.TableName = "CABECERA";

            dstRetorno.Tables.Add(dtAlicuotas);
            dstRetorno.Tables.Add(dtCabecera);

            return dstRetorno;
        }

        /// <summary>
        /// ConsultarPercepciones
        /// </summary>
        /// <param name="cp"></param>
        /// <param name="tipo"></param>
        /// <returns></returns>
        public DataTable ConsultarPercepciones(DColection cp, int tipo = 0)
        {
            var ret = new DataTable();

            var proveedor = "";
            var jurisdiccion = "";
            var strNullFkey = "";
            var otrasSuc = false;
            var dsd = "";
            var hst = "";
            var bConvCol = false;
            var bConvMult = false;
            var bConvDir = false;
            var bResumen = false;
            short codcmpIIBB = 0;
            try
            {
                // Keys are parsed inside the try, so conversion errors are wrapped too.
                foreach (string key in cp.Keys)
                {
                    switch (key)
                    {
                        case "PROV_":
                            // Provider and jurisdiction are embedded as literals with single
                            // quotes doubled. The jurisdiction is also upper-cased.
                            proveedor = "'" + E.NNString(cp[key]).Replace("'", "''") + "'";
                            break;

                        case "JUR_":
                            jurisdiccion = E.NNString(cp[key]).ToUpper().Replace("'", "''");
                            break;

                        case "FECDSD_":
                            dsd = "'" + E.NNDateTime(cp[key]).Date.ToString("yyyyMMdd") + "'";
                            break;

                        case "NULL_FKEY_":
                            strNullFkey = E.NNString(cp[key]);
                            break;

                        case "INFIPRO_":
                            otrasSuc = E.NNBoolean(cp[key]);
                            break;

                        case "CONVCOL_":
                            bConvCol = E.NNBoolean(cp[key]);
                            break;

                        case "CONVMULT_":
                            bConvMult = E.NNBoolean(cp[key]);
                            break;

                        case "CONVDIR_":
                            bConvDir = E.NNBoolean(cp[key]);
                            break;

                        case "FECHST_":
                            hst = "'" + E.NNDateTime(cp[key]).Date.ToString("yyyyMMdd") + "'";
                            break;

                        case "OD_":
                            bResumen = E.NNBoolean(cp[key]);
                            break;

                        case "CMPIIBB_":
                            codcmpIIBB = E.NNInt16(cp[key]);
                            break;
                    }
                }

                var strColumnas = "IVAOTOSMOV.NUMERO_, IVAOTOSMOV.FECHA_, IVAOTOSMOV.COMPRO_, IVAOTOSMOV.DOCNRO_, IVAOTOSMOV.NROPRO_, IVAOTOSMOV.PERIIBB_, IVAOTOSMOV.NROCET_, ";
                var strRoot = E.NNString(E.IIf(Environment.Usuario.ESROOT_, "", " AND IVAOTOSMOV.UNINEG_ IN (SELECT Valor FROM FUNC_DESCRIPCION_COLUMN('UNINEG_'))"));
                var strFechas = E.NNString(E.IIf(string.IsNullOrEmpty(dsd), "", " AND IVAOTOSMOV.FECHA_ >= " + dsd)) + E.NNString(E.IIf(string.IsNullOrEmpty(hst), "", " AND IVAOTOSMOV.FECHA_ <= " + hst));
                var strUnion = "";

                var strQ = "SELECT " + E.NNString(E.IIf(bResumen, "TOP 100 ", "")) + strColumnas;
                // With CMPIIBB_ the name column comes from that COMPROBANTES row, joined by its
                // constant number. Otherwise it comes from the requested jurisdiction or from the
                // movement's JURPERU_, empty when null.
                if (codcmpIIBB > 0)
                    strQ += "CMP_IIBB.NOMBRE_ AS NOMBRE_IIBB";
                else
                    strQ = strQ + "COALESCE(" + E.NNString(E.IIf(!string.IsNullOrEmpty(jurisdiccion), "'" + jurisdiccion + "'", "IVAOTOSMOV.JURPERU_")) + ", '') AS NOMBRE_IIBB";

                strQ += " FROM IVAOTOSMOV";

                if (codcmpIIBB > 0)
                    strQ = strQ + " LEFT OUTER JOIN COMPROBANTES AS CMP_IIBB ON CMP_IIBB.NUMERO_ = " + codcmpIIBB.ToString() + " ";

                // Base filters: not annulled, optional TIPO_, non-zero PERIIBB_, unit restriction
                // for non-root users, FECHA_ range, and exact jurisdiction.
                strQ = strQ + " WHERE IVAOTOSMOV.ANULADO_ = 0" + E.NNString(E.IIf(tipo == 0, "", " AND IVAOTOSMOV.TIPO_ = " + tipo.ToString())) + " AND IVAOTOSMOV.PERIIBB_ <> 0" + strRoot + strFechas + E.NNString(E.IIf(!string.IsNullOrEmpty(jurisdiccion), " AND IVAOTOSMOV.JURPERU_ = '" + jurisdiccion + "'", ""));

                // Each selected convention adds a value and a comma, and Remove cuts from the last
                // comma. Example: CONVCOL_ and CONVDIR_ give 'IN (1,3,' which becomes 'IN (1,3)'.
                if (bConvCol | bConvMult | bConvDir)
                {
                    strQ = strQ + " AND IVAOTOSMOV.CONVENIO_ IN (" + E.NNString(E.IIf(bConvCol, "1,", "")) + E.NNString(E.IIf(bConvMult, "2,", "")) + E.NNString(E.IIf(bConvDir, "3,", ""));
                    strQ = strQ.Remove(strQ.LastIndexOf(",")) + ")";
                }

                if (!bResumen)
                {
                    // The full listing adds non-zero SUMA_, the provider, the NULL_FKEY_ text
                    // inserted as a raw condition, a FECHDOC_ range equal to the FECHA_ range, and
                    // a jurisdiction prefix match.
                    strQ = strQ + " AND IVAOTOSMOV.SUMA_ <> 0" + E.NNString(E.IIf(string.IsNullOrEmpty(proveedor), "", " AND IVAOTOSMOV.NROPRO_ = " + proveedor)) + E.NNString(E.IIf(string.IsNullOrEmpty(strNullFkey), "", " AND " + strNullFkey)) + E.NNString(E.IIf(string.IsNullOrEmpty(dsd), "", " AND IVAOTOSMOV.FECHDOC_ >= " + dsd)) + E.NNString(E.IIf(string.IsNullOrEmpty(hst), "", " AND IVAOTOSMOV.FECHDOC_ <= " + hst)) + E.NNString(E.IIf(!string.IsNullOrEmpty(jurisdiccion), " AND IVAOTOSMOV.JURPERU_ LIKE '" + jurisdiccion + "%'", ""));
                }

                if (otrasSuc)
                {
                    // INFIPRO_ appends, through UNION ALL, the movements with CONINSPEC_ = 1 under
                    // the same root, date and jurisdiction filters, with an empty name column.
                    // These rows are not limited by annulment, type, PERIIBB_ or the full-listing
                    // filters.
                    strUnion = " UNION ALL SELECT " + strColumnas + "'' AS NOMBRE_IIBB FROM IVAOTOSMOV WHERE IVAOTOSMOV.CONINSPEC_ = 1" + strRoot + strFechas + E.NNString(E.IIf(!string.IsNullOrEmpty(jurisdiccion), " AND IVAOTOSMOV.JURPERU_ = '" + jurisdiccion + "'", ""));
                }

                // The ORDER BY applies to the combined result.
                strQ = strQ + strUnion + " ORDER BY FECHA_, NUMERO_";

                ret = Environment.Query(strQ);
            }
            catch (Exception ex)
            {
                throw new Exception("Error al consultar percepciones", ex);
            }

            return ret;
        }
        /// <summary>
        /// Consultar retenciones
        /// </summary>
        /// <param name="cp"></param>
        /// <returns></returns>
        public DataTable ConsultarRetenciones(DColection cp)
        {
            // -1 marks an unset retention type and an unset certificate number.
            var intRetencionTipo = -1;
            var strProveedor = "";
            var intCertificadoNro = -1;
            bool otrasSuc = false;
            string strFechaCerDesde = "";
            string strFechaCerHasta = "";
            bool bResumen = false;

            foreach (string key in cp.Keys)
            {
                switch (key)
                {
                    case "TIPORET_":
                        intRetencionTipo = E.NNInt32(cp[key]);
                        break;

                    case "PROV_":
                        strProveedor = "'" + E.NNString(cp[key]).Replace("'", "''") + "'";
                        break;

                    case "NROCET_":
                        intCertificadoNro = E.NNInt32(cp[key]);
                        break;

                    case "INFIPRO_":
                        otrasSuc = E.NNBoolean(cp[key]);
                        break;

                    case "FECDSD_":
                        strFechaCerDesde = "'" + E.NNDateTime(cp[key]).Date.ToString("yyyyMMdd") + "'";
                        break;

                    case "FECHST_":
                        strFechaCerHasta = "'" + E.NNDateTime(cp[key]).Date.ToString("yyyyMMdd") + "'";
                        break;

                    case "OD_":
                        bResumen = E.NNBoolean(cp[key]);
                        break;
                }
            }

            var strFuncion = "FUNC_RETENCION_OPERACIONES";

            string strQ;
            // The table function is used for INFIPRO_ or OD_, capped at 100 rows when OD_ is set
            // and ordered by ORDEN. Otherwise the stored procedure runs, and it receives 0 instead
            // of NULL for a missing certificate number.
            if (otrasSuc | bResumen)
            {
                strQ = "SELECT " + E.NNString(E.IIf(bResumen, "TOP 100 ", "")) + "* FROM " + strFuncion + "("
                    + E.NNString(E.IIf(intRetencionTipo != -1, intRetencionTipo, "NULL")) + ","
                    + E.NNString(E.IIf(!string.IsNullOrEmpty(strProveedor), strProveedor + ",", "NULL,"))
                    + E.NNString(E.IIf(intCertificadoNro != -1, intCertificadoNro.ToString() + ",", "NULL,"))
                    + E.NNString(E.IIf(!string.IsNullOrEmpty(strFechaCerDesde), strFechaCerDesde + ",", "NULL,"))
                    + E.NNString(E.IIf(!string.IsNullOrEmpty(strFechaCerHasta), strFechaCerHasta + ")", "NULL)"))
                    + " ORDER BY ORDEN";
            }
            else
            {
                strQ = "EXEC SP_RETENCION_OPERACIONES "
                    + E.NNString(E.IIf(intRetencionTipo == -1, "NULL", intRetencionTipo)) + ","
                    + E.NNString(E.IIf(string.IsNullOrEmpty(strProveedor), "NULL", strProveedor)) + ","
                    + E.NNString(E.IIf(intCertificadoNro == -1, "0", intCertificadoNro)) + ","
                    + E.NNString(E.IIf(string.IsNullOrEmpty(strFechaCerDesde), "NULL", strFechaCerDesde)) + ","
                    + E.NNString(E.IIf(string.IsNullOrEmpty(strFechaCerHasta), "NULL", strFechaCerHasta)) + ";";
            }

            // Outside any try, so errors reach the caller unwrapped.
            return Environment.Query(strQ);
        }
        /// <summary>
        /// ConsultarMayoresContables
        /// </summary>
        /// <param name="cp"></param>
        /// <param name="Agrupa"></param>
        /// <param name="Exclu_Sucu"></param>
        /// <returns></returns>
        public DataTable ConsultarMayoresContables(DColection cp, bool Agrupa, string Exclu_Sucu)
        {
            // Most filters end up as SQL literals: dates as quoted yyyyMMdd, and cost-centre
            // bounds with single quotes doubled.
            var strCuenta = "";
            var strCencos = "";
            var strUnineg = "";
            var iCompro = 0;
            var strCenDsd = "";
            var strCenHst = "";
            var bPres = false;
            var strDesde = "";
            var strHasta = "";
            int iMoneda1 = 1;
            int iMoneda2 = 0;
            var bResumido = false;
            var bResumen = false;
            var iExcl = 0;
            var strExclusiones = "";
            DataTable dtRet;

            try
            {
                foreach (string key in cp.Keys)
                {
                    switch (key)
                    {
                        case "CUENTA_":
                            strCuenta = E.NNString(cp[key]);
                            break;

                        case "CENCOS_":
                            strCencos = E.NNString(cp[key]);
                            break;

                        case "UNINEG_":
                            // An empty UNINEG_ value becomes 0.
                            strUnineg = E.NNString(E.IIf(string.IsNullOrEmpty(E.NNString(cp[key])), "0", cp[key]));
                            break;

                        case "COMPRO_":
                            iCompro = E.NNInt32(cp[key]);
                            break;

                        case "CENCOSDSD_":
                            strCenDsd = E.NNString(cp[key]).Replace("'", "''");
                            break;

                        case "CENCOSHST_":
                            strCenHst = E.NNString(cp[key]).Replace("'", "''");
                            break;

                        case "PRESUP_":
                            bPres = E.NNBoolean(cp[key]);
                            break;

                        case "FECDSD_":
                            strDesde = "'" + E.NNDateTime(cp[key]).Date.ToString("yyyyMMdd") + "'";
                            break;

                        case "FECHST_":
                            strHasta = "'" + E.NNDateTime(cp[key]).Date.ToString("yyyyMMdd") + "'";
                            break;

                        case "MONEDA1_":
                            iMoneda1 = E.NNInt16(cp[key]);
                            break;

                        case "MONEDA2_":
                            iMoneda2 = E.NNInt16(cp[key]);
                            break;

                        case "RESUMIDO_":
                            bResumido = E.NNBoolean(cp[key]);
                            break;

                        case "OD_":
                            bResumen = E.NNBoolean(cp[key]);
                            break;
                    }
                }

                // Sin cuenta informada tomo la cuenta con mas movimientos del periodo
                if (bResumen && string.IsNullOrEmpty(strCuenta))
                {
                    // Parameters are cleared before and after this lookup, so FECDSD and FECHST do
                    // not reach the main query.
                    Environment.DB.ClearAllParameters();
                    var strFiltroFechas = "";
                    DataTable dtCuenta;
                    if (!string.IsNullOrEmpty(strDesde) && !string.IsNullOrEmpty(strHasta))
                    {
                        var fecDsd = DateTime.ParseExact(strDesde.Trim('\''), "yyyyMMdd", CultureInfo.InvariantCulture);
                        var fecHst = DateTime.ParseExact(strHasta.Trim('\''), "yyyyMMdd", CultureInfo.InvariantCulture);
                        Environment.DB.AddParameter("FECDSD", fecDsd);
                        Environment.DB.AddParameter("FECHST", fecHst);
                        strFiltroFechas = " AND ASIENTOS.FECHA_ >= @FECDSD AND ASIENTOS.FECHA_ <= @FECHST";
                    }

                    // Account with the most lines in the date range, or overall when no range was
                    // given.
                    dtCuenta = Environment.Query("SELECT TOP 1 DETASIENTOS.CUENTA_, COUNT(*) AS CANTIDAD FROM ASIENTOS, DETASIENTOS WHERE ASIENTOS.NUMERO_ = DETASIENTOS.NUMERO_" + strFiltroFechas + " GROUP BY DETASIENTOS.CUENTA_ ORDER BY COUNT(*) DESC");

                    if (dtCuenta == null || dtCuenta.Rows.Count == 0)
                    {
                        // When the range holds no lines, the newest line anywhere is used: its
                        // account becomes the filter, and the range becomes the three months
                        // ending on its date, replacing the requested one.
                        if (strFiltroFechas != "")
                        {
                            Environment.DB.ClearAllParameters();
                            dtCuenta = Environment.Query("SELECT TOP 1 DETASIENTOS.CUENTA_, ASIENTOS.FECHA_ FROM ASIENTOS, DETASIENTOS WHERE ASIENTOS.NUMERO_ = DETASIENTOS.NUMERO_ ORDER BY ASIENTOS.FECHA_ DESC");
                            if (dtCuenta != null && dtCuenta.Rows.Count > 0)
                            {
                                var fecUlt = E.NNDateTime(dtCuenta.Rows[0]["FECHA_"]).Date;
                                strDesde = "'" + fecUlt.AddMonths(-3).ToString("yyyyMMdd") + "'";
                                strHasta = "'" + fecUlt.ToString("yyyyMMdd") + "'";
                            }
                        }
                    }

                    if (dtCuenta != null && dtCuenta.Rows.Count > 0)
                        strCuenta = E.NNString(dtCuenta.Rows[0]["CUENTA_"]);

                    Environment.DB.ClearAllParameters();
                }

                if (!string.IsNullOrEmpty(E.Trim(Exclu_Sucu)))
                {
                    // Up to ten DEPOSI_ exclusions, appended later only to the detailed query.
                    for (var strExclu = E.Trim(Exclu_Sucu); !string.IsNullOrEmpty(strExclu) && iExcl <= 9; iExcl++)
                        strExclusiones += " AND DEPOSI_ <> " + E.NNInt32(E.ExtractValor(ref strExclu)).ToString();
                }

                string strFuncion;
                // Grouping or a cost-centre range selects the cost-centre variants, and PRESUP_
                // selects the budget variants.
                if (Agrupa || !string.IsNullOrEmpty(strCenDsd))
                {
                    if (bPres)
                        strFuncion = "FUNC_MAYOR_CENCOS_PRESUP";
                    else
                        strFuncion = "FUNC_MAYOR_CENCOS";
                }
                else
                {
                    if (bPres)
                        strFuncion = "FUNC_MAYOR_PRESUP";
                    else
                        strFuncion = "FUNC_MAYOR";
                }

                // A code ending in 0000 is reduced to a prefix plus '%': first 4 zeros are
                // stripped, then 3, 2 and 2 more while they are zeros. Example: 110000000000
                // becomes 11000000, then 11000, then 110, whose last two characters are not 00,
                // giving 110%. 100000000000 ends as 1%.
                var strCuentaFiltro = strCuenta;
                if (E.Right(strCuenta, 4) == "0000")
                {
                    strCuentaFiltro = E.Mid(strCuentaFiltro, 1, E.Len(strCuentaFiltro) - 4);
                    if (E.Right(strCuentaFiltro, 3) == "000")
                    {
                        strCuentaFiltro = E.Mid(strCuentaFiltro, 1, E.Len(strCuentaFiltro) - 3);
                        if (E.Right(strCuentaFiltro, 2) == "00")
                        {
                            strCuentaFiltro = E.Mid(strCuentaFiltro, 1, E.Len(strCuentaFiltro) - 2);
                            if (E.Right(strCuentaFiltro, 2) == "00")
                            {
                                strCuentaFiltro = E.Mid(strCuentaFiltro, 1, E.Len(strCuentaFiltro) - 2);
                            }
                        }
                    }
                    strCuentaFiltro += "%";
                }
                // A cost-centre range overrides the account filter and matches every account.
                if (!string.IsNullOrEmpty(strCenDsd))
                {
                    strCuentaFiltro = "%";
                }
                strCuentaFiltro = strCuentaFiltro.Replace("'", "''");

                // Remaining arguments: from (default '19000101'), to (default today), unit, cost
                // centre, currency (NULL when MONEDA1_ and MONEDA2_ are both 1, otherwise
                // MONEDA2_), voucher, then the cost-centre bounds or, with grouping alone, two
                // NULLs. The closing ') AS MAY WHERE 1 = 1' and the non-root filter are part of
                // strArgs, so both query forms share them.
                var strArgs = E.NNString(E.IIf(string.IsNullOrEmpty(strDesde), "'19000101'", strDesde)) + ","
                    + E.NNString(E.IIf(string.IsNullOrEmpty(strHasta), "'" + E.NNDateTime(DateTime.Now).ToString("yyyyMMdd") + "'", strHasta)) + ","
                    + E.NNInt32(strUnineg).ToString() + ","
                    + E.NNInt32(strCencos).ToString() + ","
                    + E.NNString(E.IIf(iMoneda1 == 1 && iMoneda2 == 1, "NULL", iMoneda2)) + ","
                    + E.NNString(E.IIf(iCompro == 0, "0", iCompro))
                    + E.NNString(E.IIf(!string.IsNullOrEmpty(strCenDsd), ",'" + strCenDsd + "','" + strCenHst + "'", E.NNString(E.IIf(Agrupa, ",NULL,NULL", ""))))
                    + ") AS MAY WHERE 1 = 1"
                    + E.NNString(E.IIf(Environment.Usuario.ESROOT_, "", " AND RESPON_ IN (SELECT NUMERO_ FROM USUARIOS WHERE ESROOT_ = 0)"));

                string sqlQ;
                if (!bResumido)
                {
                    // Detailed form: NULL account when the filter is empty, then the exclusions,
                    // with TOP 1000 when OD_ is set.
                    sqlQ = "SELECT " + (bResumen ? "TOP 1000 " : "") + "* FROM " + strFuncion + "("
                        + E.NNString(E.IIf(!string.IsNullOrEmpty(strCuentaFiltro), "'" + strCuentaFiltro + "'", "NULL")) + ","
                        + strArgs
                        + E.NNString(E.IIf(!string.IsNullOrEmpty(E.Trim(Exclu_Sucu)), strExclusiones, ""));
                }
                else
                {
                    // Summary form: debit and credit summed per account. The account argument is
                    // always quoted, and the exclusions are not added.
                    sqlQ = "SELECT " + (bResumen ? "TOP 1000 " : "") + "CUENTA_, SUM(DEBE_) AS DEBE_, SUM(HABER_) AS HABER_ FROM " + strFuncion + "('"
                        + strCuentaFiltro + "', "
                        + strArgs
                        + " GROUP BY CUENTA_ ORDER BY CUENTA_";
                }

                dtRet = Environment.Query(sqlQ);
            }
            catch (Exception ex)
            {
                // Wrapped with the inner exception kept.
                throw new Exception("Error al consultar mayores contables", ex);
            }

            return dtRet;
        }
        #endregion
        #region Metodos Privados
        /// <summary>
        /// Agrega un parametro por cada valor de una lista separada por comas y devuelve sus nombres
        /// </summary>
        public string ParametrosLista(string prefijo, string lista)
        {
            // Example: prefix RFPER and list 3, '4',, add RFPER0 = 3 and RFPER1 = 4 and return
            // @RFPER0, @RFPER1. Empty items are skipped without using up a number, and a null list
            // returns an empty string. Values are bound as strings and added to existing
            // parameters, so callers clear beforehand.
            var nombres = new List<string>();
            foreach (var item in (lista ?? "").Split(','))
            {
                var valor = item.Trim().Trim('\'');
                if (valor.Length == 0)
                    continue;
                var nombre = prefijo + nombres.Count.ToString();
                Environment.DB.AddParameter(nombre, valor);
                nombres.Add("@" + nombre);
            }
            return string.Join(", ", nombres);
        }
        /// <summary>
        /// Arma la tabla de IVA detallado
        /// </summary>
        /// <param name="dtAlicuota"></param>
        /// <param name="dtDetalleIva"></param>
        /// <returns></returns>
        private DataTable ArmarTablaIVADetallado(DataTable dtAlicuota, DataTable dtDetalleIva)
        {
            // Pivots VAT detail rows into fixed document columns, three columns per rate from
            // dtAlicuota, and totals.
            var dtRetorno = new DataTable();

            dtRetorno.Columns.Add("MODEINSA");
            dtRetorno.Columns.Add("FECHA_", System.Type.GetType("System.DateTime"));
            dtRetorno.Columns.Add("NUMERO_");
            dtRetorno.Columns.Add("CEDCUI_");
            dtRetorno.Columns.Add("RAZON_");
            dtRetorno.Columns.Add("TIPO_");
            foreach (DataRow dr in dtAlicuota.Rows)
            {
                // Column names are the prefix plus the rate formatted as 0.00 in the current
                // culture, with commas removed. With a comma separator, 21 gives IVENET2100; with
                // a dot it stays IVENET21.00. Two rate rows that format the same would give
                // duplicate names, and Columns.Add would throw DuplicateNameException.
                dtRetorno.Columns.Add("IVENET" + E.NNDecimal(dr["COEFICIENCIA_"]).ToString("0.00").Replace(",", ""), System.Type.GetType("System.Decimal"));
                dtRetorno.Columns.Add("IVEBAS" + E.NNDecimal(dr["COEFICIENCIA_"]).ToString("0.00").Replace(",", ""), System.Type.GetType("System.Decimal"));
                dtRetorno.Columns.Add("IVEIVA" + E.NNDecimal(dr["COEFICIENCIA_"]).ToString("0.00").Replace(",", ""), System.Type.GetType("System.Decimal"));
            }
            dtRetorno.Columns.Add("TOTFAC", System.Type.GetType("System.Decimal"));
            dtRetorno.Columns.Add("IVETIVA", System.Type.GetType("System.Decimal"));
            dtRetorno.Columns.Add("IVEEXE", System.Type.GetType("System.Decimal"));
            dtRetorno.Columns.Add("COMPRO_", System.Type.GetType("System.Int32"));
            dtRetorno.Columns.Add("DOCNRO_", System.Type.GetType("System.Int32"));
            dtRetorno.Columns.Add("NROSUCUR_", System.Type.GetType("System.Int32"));
            dtRetorno.Columns.Add("TOTFORM_", System.Type.GetType("System.Int32"));
            dtRetorno.Columns.Add("LETRA_", System.Type.GetType("System.String"));
            dtRetorno.Columns.Add("IVEOP1", System.Type.GetType("System.String"));
            dtRetorno.Columns.Add("IVEOP2", System.Type.GetType("System.String"));
            dtRetorno.Columns.Add("IVARET", System.Type.GetType("System.Decimal"));
            dtRetorno.Columns.Add("IVEGRA", System.Type.GetType("System.Decimal"));
            dtRetorno.Columns.Add("IVENGR", System.Type.GetType("System.Decimal"));
            dtRetorno.Columns.Add("IVEBAS", System.Type.GetType("System.Decimal"));
            dtRetorno.Columns.Add("FKEY_", System.Type.GetType("System.String"));
            dtRetorno.Columns.Add("NROCLI_", System.Type.GetType("System.String"));

            decimal dblTotal = 0, dblTotalVta = 0;
            foreach (DataRow dr in dtDetalleIva.Rows)
            {
                var drfila = dtRetorno.NewRow();
                drfila["MODEINSA"] = dr["MODEINSA"];
                drfila["FECHA_"] = E.NNDate(dr["FECHA_"]).ToShortDateString();
                drfila["NUMERO_"] = dr["NUMERO_"];
                drfila["CEDCUI_"] = dr["CEDCUI_"];
                drfila["RAZON_"] = dr["RAZON_"];
                drfila["TIPO_"] = dr["TIPO_"];
                drfila["TOTFAC"] = dr["TOTFAC"];
                // IVETIVA holds total VAT minus the retained VAT.
                drfila["IVETIVA"] = E.NNDecimal(dr["IVETIVA"]) - E.NNDecimal(dr["IVARET"]);
                drfila["IVEEXE"] = dr["IVEEXE"];
                drfila["COMPRO_"] = dr["COMPRO_"];
                drfila["DOCNRO_"] = dr["DOCNRO_"];
                drfila["NROSUCUR_"] = dr["NROSUCUR_"];
                drfila["TOTFORM_"] = dr["TOTFORM_"];
                drfila["LETRA_"] = dr["LETRA_"];
                drfila["IVEOP1"] = dr["IVEOP1"];
                drfila["IVEOP2"] = dr["IVEOP2"];
                drfila["IVARET"] = E.NNDecimal(dr["IVARET"]);
                drfila["FKEY_"] = dr["FKEY_"];
                drfila["NROCLI_"] = dr["NROCLI_"];

                foreach (DataRow drcoef in dtAlicuota.Rows)
                {
                    // Each document can fill up to two rate groups: one from POCENTIVA with
                    // NETOGRAV_ and PRECTOT_, and one from COEFICA with GRAVADO_ and IVACOEF_. A
                    // group is filled only when its base is non-zero.
                    if (E.NNDecimal(dr["POCENTIVA"]) == E.NNDecimal(drcoef["COEFICIENCIA_"]) && E.NNDecimal(dr["NETOGRAV_"]) != 0)
                    {
                        drfila["IVENET" + E.NNDecimal(drcoef["COEFICIENCIA_"]).ToString("0.00").Replace(",", "")] = dr["POCENTIVA"];
                        drfila["IVEBAS" + E.NNDecimal(drcoef["COEFICIENCIA_"]).ToString("0.00").Replace(",", "")] = dr["NETOGRAV_"];
                        drfila["IVEIVA" + E.NNDecimal(drcoef["COEFICIENCIA_"]).ToString("0.00").Replace(",", "")] = dr["PRECTOT_"];
                        // dblTotal and dblTotalVta add up the tax and base of the filled groups
                        // for this document. Example: base 1000 with tax 210 plus base 200 with
                        // tax 21 gives IVEGRA 231 and IVEBAS 1200.
                        dblTotal = dblTotal + E.NNDecimal(dr["PRECTOT_"]);
                        dblTotalVta = dblTotalVta + E.NNDecimal(dr["NETOGRAV_"]);
                    }

                    if (E.NNDecimal(dr["COEFICA"]) == E.NNDecimal(drcoef["COEFICIENCIA_"]) && E.NNDecimal(dr["GRAVADO_"]) != 0)
                    {
                        drfila["IVENET" + E.NNDecimal(drcoef["COEFICIENCIA_"]).ToString("0.00").Replace(",", "")] = dr["COEFICA"];
                        drfila["IVEBAS" + E.NNDecimal(drcoef["COEFICIENCIA_"]).ToString("0.00").Replace(",", "")] = dr["GRAVADO_"];
                        drfila["IVEIVA" + E.NNDecimal(drcoef["COEFICIENCIA_"]).ToString("0.00").Replace(",", "")] = dr["IVACOEF_"];
                        dblTotal = dblTotal + E.NNDecimal(dr["IVACOEF_"]);
                        dblTotalVta = dblTotalVta + E.NNDecimal(dr["GRAVADO_"]);
                    }
                }

                // Written to the row, then reset for the next document.
                drfila["IVEGRA"] = dblTotal;
                drfila["IVEBAS"] = dblTotalVta;
                dblTotal = 0;
                dblTotalVta = 0;

                dtRetorno.Rows.Add(drfila);
            }
            return dtRetorno;
        }
        /// <summary>
        /// Columnas de importes del resumen de IVA segun el tipo de formulario
        /// </summary>
        private static readonly string[] ColumnasAlicuota = { "GRAVADO", "EXENTO", "NOGRAVADO", "CONTRIB", "IMPINTERNOS", "PERCIIBB", "PERCMUNI" };
        /// <summary>
        /// Asigna el importe en la columna que corresponde al tipo de formulario y lo acumula en los totales
        /// </summary>
        private static void AsignarImporteIVA(DataRow drFila, int totForm, decimal valor, decimal[] totales, bool acumula)
        {
            int idx;
            // TOTFORM_ codes 1 and 3 to 7 map to GRAVADO, NOGRAVADO, CONTRIB, IMPINTERNOS,
            // PERCIIBB and PERCMUNI, and any other code, 2 included, maps to EXENTO. The cell is
            // overwritten with this single value in N2 format, while the totales slot grows only
            // when acumula is true. Example: totForm 5 with 12.5 writes 12.50 to IMPINTERNOS and
            // adds 12.5 to totales[4].
            switch (totForm)
            {
                case 1:
                    idx = 0;
                    break;
                case 3:
                    idx = 2;
                    break;
                case 4:
                    idx = 3;
                    break;
                case 5:
                    idx = 4;
                    break;
                case 6:
                    idx = 5;
                    break;
                case 7:
                    idx = 6;
                    break;
                default:
                    idx = 1;
                    break;
            }

            drFila[ColumnasAlicuota[idx]] = valor.ToString("N2");
            if (acumula)
                totales[idx] += valor;
        }

        #endregion
        #region Indicadores

        /// <summary>
        /// Consultar Indicadores a procesar
        /// </summary>
        /// <returns></returns>
        public DataTable ObtenerIndicadoresAProcesar()
        {
            // Only indicators with ACTO_ = 1 are returned, with all columns, including the QUERY_,
            // FRECUE_ and TIPO_ that ActualizarIndicadores reads.
            var strQ = "SELECT * FROM INDICADORES WHERE ACTO_ = 1";

            return Environment.Query(strQ);
        }
        /// <summary>
        /// Obtiene el numero de indicAutomatico para el indicador recibido como parametro
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public int ObtenerUltimoProcesoExitoso(int ID)
        {
            // Latest successful run of the indicator, by date and then hour, descending. The
            // parameter is added without clearing earlier ones.
            var strQ = "SELECT INDIREG.NUMINT_ FROM INDIREG WHERE INDIREG.INDICA_ = @NUMERO_ AND INDIREG.ESTAOK_ = 1 ORDER BY INDIREG.INDICA_, INDIREG.FECHA_ DESC, INDIREG.HORA_ DESC";
            Environment.DB.AddParameter("NUMERO_", ID);
            return Environment.GetNumber(strQ);
        }
        /// <summary>
        /// Actualiza el los indicadores sucursales en el tiempo que correspondan acorde a lo configurado en el indicador
        /// </summary>
        /// <returns></returns>
        public async Task<int> ActualizarIndicadoresAsync(ConfigExport config, string tarea, string pathArchivoLog, bool HacerTodoAhora = false)
        {
            // Runs the synchronous version on a thread-pool thread, using the same instance and
            // Environment.
            return await Task.Run(() =>
            {
                return ActualizarIndicadores(config, tarea, pathArchivoLog, HacerTodoAhora);
            });
        }
        /// <summary>
        /// Actualiza el los indicadores sucursales en el tiempo que correspondan acorde a lo configurado en el indicador
        /// </summary>
        /// <returns></returns>
        public int ActualizarIndicadores(ConfigExport config, string tarea, string pathArchivoLog, bool HacerTodoAhora = false)
        {
            // Counts the indicators written successfully. Problems with a single indicator are
            // logged and recorded in INDIREG with ESTAOK_ 0 instead of being thrown.
            var iIndicActualizados = 0;
            try
            {
                DataTable dtIndic = ObtenerIndicadoresAProcesar();
                if (dtIndic == null || dtIndic.Rows.Count == 0)
                {
                    E.WriteServiceLog(pathArchivoLog, tarea + " No existen indicadores activos en el sitio.", false);
                    return 0;
                }

                // Three entity objects are reused for every indicator. fecha and hora are read
                // once, so every run in one call shares the same timestamp.
                var indReg = new INDICADORES_KPI(Environment);
                var indSite = new INDICADORES(Environment);
                var sie = new INDICADORES_SERIES(Environment);
                var fecha = Environment.FechaServer();
                var hora = Environment.HoraServer();
                var strErr = "";
                string strMsg;

                //Recorro todos los indicadores
                foreach (DataRow drIndic in dtIndic.Rows)
                {
                    // Loads the indicator row into indSite.
                    indSite.SetProperty(drIndic);

                    //Consulto el IndicAutomático del indicador
                    indReg.NUMINT_ = ObtenerUltimoProcesoExitoso(indSite.NUMERO_);

                    //si el proceso nunca se ejecuto => indReg.NUMINT_==0 o
                    //puede ser que haya pisado las tablas y los NUMINT_ quedaran en cero
                    //si es la primera vez que se corre en la pc => indReg.Validar =false

                    var ejecutaelProceso = false;
                    // A last run is taken into account only when its number is non-zero and
                    // Validar finds it. FECHA_ below is then the value on indReg after Validar.
                    if (indReg.NUMINT_ == 0 || (!indReg.Validar()))
                        ejecutaelProceso = true;
                    else
                    //verifico la frecuencia del indicador contra la fecha y hora de la última ejecución
                    {
                        // Frequency rules against the last successful run: hourly always runs;
                        // daily runs when the server date is later; weekly when the year is later
                        // or the Monday-based week number is higher; monthly when the year is
                        // later or the month is higher. Example: last run in month 12 of the
                        // previous year, now month 1: the year is later, so it runs. An unknown
                        // FRECUE_ never runs without HacerTodoAhora.
                        switch ((FrecuenciasDeIndicadores)E.NNInt32(indSite.FRECUE_))
                        {
                            case FrecuenciasDeIndicadores.CadaHora:
                                ejecutaelProceso = true;
                                break;
                            case FrecuenciasDeIndicadores.CadaDia:
                                if (fecha > indReg.FECHA_)
                                    ejecutaelProceso = true;
                                break;
                            case FrecuenciasDeIndicadores.CadaSemana:
                                if (fecha.Year > indReg.FECHA_.Year ||
                                            (
                                                CultureInfo.CurrentUICulture.Calendar.GetWeekOfYear(fecha, CalendarWeekRule.FirstDay, DayOfWeek.Monday) >
                                                CultureInfo.CurrentUICulture.Calendar.GetWeekOfYear(indReg.FECHA_, CalendarWeekRule.FirstDay, DayOfWeek.Monday)
                                            )
                                   ) ejecutaelProceso = true;
                                break;
                            case FrecuenciasDeIndicadores.CadaMes:
                                if (fecha.Year > indReg.FECHA_.Year || fecha.Month > indReg.FECHA_.Month) ejecutaelProceso = true;
                                break;
                        }
                    }//fin else

                    // HacerTodoAhora sends every active indicator through regardless of frequency.
                    if (ejecutaelProceso || HacerTodoAhora)
                    {
                        indReg.NUMINT_ = 0; //tiene que ir en Zero para el grabado
                        indReg.INDICA_ = indSite.NUMERO_;
                        indReg.FECHA_ = fecha;
                        indReg.HORA_ = hora;
                        if (config.Debug == 1)
                        {
                            strErr = " " + indSite.NOMBRE_ + " Fecha " + indReg.FECHA_.ToShortDateString() + " Hora " + indReg.HORA_.ToString();
                            E.WriteServiceLog(pathArchivoLog, tarea + " - " + strErr, true);
                        }

                        // The indicator's own SQL text in QUERY_ is executed as stored.
                        var dtResult = Environment.Query(indSite.QUERY_);
                        // No rows counts as a failure: a record with ESTAOK_ 0 and the message is
                        // saved, and the loop moves on.
                        if (dtResult == null || dtResult.Rows.Count == 0)
                        {
                            //El query no me devolvió filas => Error
                            strErr = " Error al ejecutar el query de " + indSite.NOMBRE_ + " Fecha " + indReg.FECHA_.ToShortDateString() + " Hora " + indReg.HORA_.ToString();
                            E.WriteServiceLog(pathArchivoLog, tarea + " - " + strErr, true);

                            indReg.ESTAOK_ = 0;
                            indReg.OBSERV_ = strErr;
                            indReg.Agregar();
                            continue;
                        }

                        //el query devolvió filas, obtengo la primera y la actualizo en indicautomatico
                        //en el caso de series, primero grabo el encabezado y luego los valores de la serie
                        var tipoInd = E.NNInt32(indSite.TIPO_);
                        // A TIPO_ other than 1 or 2 runs the query but writes nothing and is not
                        // counted.
                        switch ((TiposDeIndicadores)tipoInd)
                        {
                            case TiposDeIndicadores.KPI://KPI
                                // KPI needs the columns VALOR_, MINIMO_ and MAXIMO_. Only the
                                // first row is stored, and extra rows are only logged. OBSERV_ is
                                // optional.
                                if (dtResult.Rows.Count > 1)
                                {
                                    //se devolvieron mas de un registro, solo grabo el primero
                                    strErr = " Error el query de " + indSite.NOMBRE_ + " para KPI Más de un registro como resultado Fecha " + indReg.FECHA_.ToShortDateString() + " Hora " + indReg.HORA_.ToString();
                                    E.WriteServiceLog(pathArchivoLog, tarea + " - " + strErr, true);
                                }

                                if (!dtResult.Columns.Contains("VALOR_"))
                                {
                                    //error no está definida la columna VALOR_
                                    strErr = " Error el query de " + indSite.NOMBRE_ + " para KPI No devuelve la columna VALOR_ Fecha " + indReg.FECHA_.ToShortDateString() + " Hora " + indReg.HORA_.ToString();
                                    E.WriteServiceLog(pathArchivoLog, tarea + " - " + strErr, true);

                                    indReg.ESTAOK_ = 0;
                                    indReg.OBSERV_ = strErr;
                                    indReg.Agregar();
                                    continue;
                                }

                                if (!dtResult.Columns.Contains("MINIMO_"))
                                {
                                    //error no está definida la columna MINIMO
                                    strErr = " Error el query de " + indSite.NOMBRE_ + " para KPI No devuelve la columna MINIMO_ Fecha " + indReg.FECHA_.ToShortDateString() + " Hora " + indReg.HORA_.ToString();
                                    E.WriteServiceLog(pathArchivoLog, tarea + " - " + strErr, true);

                                    indReg.ESTAOK_ = 0;
                                    indReg.OBSERV_ = strErr;
                                    indReg.Agregar();
                                    continue;
                                }
                                if (!dtResult.Columns.Contains("MAXIMO_"))
                                {
                                    //error no está definida la columna MAXIMO
                                    strErr = " Error el query de " + indSite.NOMBRE_ + " para KPI No devuelve la columna MAXIMO_ Fecha " + indReg.FECHA_.ToShortDateString() + " Hora " + indReg.HORA_.ToString();
                                    E.WriteServiceLog(pathArchivoLog, tarea + " - " + strErr, true);

                                    indReg.ESTAOK_ = 0;
                                    indReg.OBSERV_ = strErr;
                                    indReg.Agregar();
                                    continue;
                                }

                                var dr = dtResult.Rows[0];
                                indReg.ESTAOK_ = 1;
                                indReg.VALOR_ = E.NNDecimal(dr["VALOR_"]);
                                indReg.MINIMO_ = E.NNDecimal(dr["MINIMO_"]);
                                indReg.MAXIMO_ = E.NNDecimal(dr["MAXIMO_"]);

                                if (dtResult.Columns.Contains("OBSERV_"))
                                    indReg.OBSERV_ = E.NNString(dr["OBSERV_"]);
                                else
                                    indReg.OBSERV_ = "";

                                // Only a successful insert counts toward the return value. A
                                // failed one is only logged.
                                if (!indReg.Agregar(false, ref strErr))
                                {
                                    strMsg = " Error de KPI " + indSite.NOMBRE_ + " Al insertar en INDIREG Fecha " + indReg.FECHA_.ToShortDateString() + " Hora " + indReg.HORA_.ToString();
                                    E.WriteServiceLog(pathArchivoLog, tarea + " - " + strMsg + " - " + strErr, true);
                                }
                                else
                                    iIndicActualizados = iIndicActualizados + 1;
                                break;

                            case TiposDeIndicadores.Series://SERIES
                                // Series need NOMBRES and VALOR_. ORDEN is optional and falls back
                                // to the row position. Rows beyond 20 are logged and ignored.
                                if (dtResult.Rows.Count > 20)
                                {
                                    //se devolvieron mas de 20 registros, solo grabo los primeros 20
                                    strErr = " Error el query de " + dtIndic.Rows.Count + " " + indSite.NOMBRE_ + " para SERIES Más de 20 registros como resultado Fecha " + indReg.FECHA_.ToShortDateString() + " Hora " + indReg.HORA_.ToString();
                                    E.WriteServiceLog(pathArchivoLog, tarea + " - " + strErr, true);
                                }

                                if (!dtResult.Columns.Contains("NOMBRES"))
                                {
                                    //error no está definida la columna Nombres
                                    strErr = " Error el query de " + indSite.NOMBRE_ + " para SERIES No devuelve la columna NOMBRES Fecha " + indReg.FECHA_.ToShortDateString() + " Hora " + indReg.HORA_.ToString();
                                    E.WriteServiceLog(pathArchivoLog, tarea + " - " + strErr, true);

                                    indReg.ESTAOK_ = 0;
                                    indReg.OBSERV_ = strErr;
                                    indReg.Agregar();
                                    continue;
                                }

                                if (!dtResult.Columns.Contains("ORDEN"))
                                {
                                    //no está definida la columna ORDEN, se usa el orden de las filas
                                    strErr = " Error el query de " + indSite.NOMBRE_ + " para SERIES No devuelve la columna ORDEN Fecha " + indReg.FECHA_.ToShortDateString() + " Hora " + indReg.HORA_.ToString();
                                    E.WriteServiceLog(pathArchivoLog, tarea + " - " + strErr, true);
                                }

                                if (!dtResult.Columns.Contains("VALOR_"))
                                {
                                    //error no está definida la columna VALOR_
                                    strErr = " Error el query de " + indSite.NOMBRE_ + " para SERIES No devuelve la columna VALOR_ Fecha " + indReg.FECHA_.ToShortDateString() + " Hora " + indReg.HORA_.ToString();
                                    E.WriteServiceLog(pathArchivoLog, tarea + " - " + strErr, true);

                                    indReg.ESTAOK_ = 0;
                                    indReg.OBSERV_ = strErr;
                                    indReg.Agregar();
                                    continue;
                                }

                                // The header and its series rows are written in one transaction. A
                                // failure of either rolls back and skips to the next indicator.
                                Environment.InicioTransaccion();

                                // The header carries zeros, and the values live in the series
                                // rows.
                                indReg.ESTAOK_ = 1;
                                indReg.MINIMO_ = 0;
                                indReg.MAXIMO_ = 0;
                                indReg.VALOR_ = 0;
                                if (dtResult.Columns.Contains("OBSERV_"))
                                    indReg.OBSERV_ = E.NNString(dtResult.Rows[0]["OBSERV_"]);
                                else
                                    indReg.OBSERV_ = "";

                                if (!indReg.Agregar(false, ref strErr))
                                {
                                    strMsg = " Error de SERIES " + indSite.NOMBRE_ + " Al insertar en INDIREG Fecha " + indReg.FECHA_.ToShortDateString() + " Hora " + indReg.HORA_.ToString();
                                    E.WriteServiceLog(pathArchivoLog, tarea + " - " + strMsg + " - " + strErr, true);
                                    Environment.RollbackTransaccion();
                                    continue;
                                }

                                var dri = 0;
                                var bSerieOk = true;
                                foreach (DataRow dr1 in dtResult.Rows)
                                {
                                    dri = dri + 1;
                                    if (dri > 20) break;

                                    sie.NUMINT_ = 0;
                                    // Each series row points to the header through NUMINT_ as it
                                    // stands after the header insert.
                                    sie.NROKPI_ = indReg.NUMINT_;
                                    sie.NOMBRE_ = E.NNString(dr1["NOMBRES"]);
                                    sie.VALOR_ = E.NNDecimal(dr1["VALOR_"]);
                                    if (dtResult.Columns.Contains("ORDEN"))
                                        sie.ORDEN_ = E.NNInt32(dr1["ORDEN"]);
                                    else
                                        sie.ORDEN_ = dri;

                                    if (!sie.Agregar(false, ref strErr))
                                    {
                                        strMsg = " Error de SERIES " + sie.NOMBRE_ + " Del Indicador " + indSite.NOMBRE_ + " Al insertar en INDISERIES Fecha " + indReg.FECHA_.ToShortDateString() + " Hora " + indReg.HORA_.ToString();
                                        E.WriteServiceLog(pathArchivoLog, tarea + " - " + strMsg + " - " + strErr, true);
                                        Environment.RollbackTransaccion();
                                        bSerieOk = false;
                                        break;
                                    }
                                }
                                // Committed and counted only when every series row was saved.
                                if (!bSerieOk)
                                    continue;
                                Environment.FinTransaccion();
                                iIndicActualizados = iIndicActualizados + 1;
                                break;
                        }//fin switch tipoInd
                    }//fin if ejecutaelproceso
                    else
                    {
                        if (config.Debug == 1)
                        {
                            strErr = " " + indSite.NOMBRE_ + " Actualizado:" + indReg.FECHA_.ToShortDateString() + " Hora:" + indReg.HORA_.ToString();
                            E.WriteServiceLog(pathArchivoLog, tarea + " - " + strErr, true);
                        }
                    }
                }//fin for cada registro de indicautomatico
                return iIndicActualizados;
            }
            catch (Exception ex)
            {
                // Any unexpected error rolls back and is rethrown.
                Environment.RollbackTransaccion();
                throw ex;
            }
        }
        /// <summary>
        /// Frecuencias de Actualizacion de INDICADORES
        /// </summary>
        public enum FrecuenciasDeIndicadores
        {
            /// <summary>
            /// Values compared with the indicator's FRECUE_.
            /// </summary>
            CadaHora = 1,
            CadaDia = 2,
            CadaSemana = 3,
            CadaMes = 4
        }

        public enum TiposDeIndicadores
        {
            /// <summary>
            /// Values compared with the indicator's TIPO_.
            /// </summary>
            KPI = 1,
            Series = 2
        }

        #endregion
    }
}
