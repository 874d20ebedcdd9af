/*
 * Groups packing, picking and lot-assignment operations on a shared Environment that supplies
 * transactions, parameters, queries and entity objects. GrabarBultos turns a detail grid into
 * package rows. It first calls LimpiarBultos to clear earlier packages, then updates each
 * remaining line's prepared quantity and hands it to AsociarLotesFIFO, which spreads it over stock
 * rows in the order they are returned. GrabarPicking and EliminarPicking create or remove a
 * picking together with its user, accounting and non-accounting links inside one DB transaction,
 * and write a log entry. The Consultar methods build SQL text or DB parameters from dictionary
 * keys and return the query result.
 */
using App.Resources;
using SylaVel;
using Comunes;
using Dapper;
using Serilog;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Xml.Linq;

namespace BE_Stock
{
    public partial class BEStock
    {
        /// <summary>
        /// Returns StringTable.꾰() when everything is saved, or the exception message after a
        /// rollback. Each column whose name starts with StringTable.꽭꾫() and whose total over all
        /// rows is positive becomes one BULTOS row, and each positive cell in it becomes one
        /// DETBULTOS row.
        /// </summary>
        public string GrabarBultos(DataTable dtDetalle)
        {
            string mensaje = StringTable.꾰();
            try
            {
                // Everything up to FinTransaccion, including the deletes in LimpiarBultos, is
                // undone as one unit by the catch below.
                Environment.InicioTransaccion();
                // Runs before any insert, so saving the same grid again replaces its packages and
                // does not add a second copy.
                LimpiarBultos(dtDetalle);
                // Non-package lines start from zero because the loop below adds each package
                // quantity into this column.
                foreach (DataRow item in dtDetalle.Rows)
                {
                    if (item[StringTable.꾎()].NNInt16() != 1)//Si no es Bulto
                        item[StringTable.꽭꾱()] = 0;
                }
                // One BULTOS and one DETBULTOS object are reused for every insert. Their fields
                // are reassigned before each Agregar call.
                var bul = new BULTOS(Environment);
                var det = new DETBULTOS(Environment);
                foreach (DataColumn col in dtDetalle.Columns)
                {
                    // A package column that sums to zero over all rows is skipped, so no empty
                    // BULTOS row is created for it.
                    if (col.ColumnName.StartsWith(StringTable.꽭꾫()) && dtDetalle.AsEnumerable().Sum(x => x[col.ColumnName].NNDecimal()) > decimal.Zero)
                    {
                        // NUMINT_ is reset to 0 before each Agregar. The detail rows below read
                        // bul.NUMINT_ afterwards as the new package number.
                        bul.NUMINT_ = 0;
                        bul.FECHA_ = Environment.FechaServer();
                        bul.HORA_ = Environment.HoraServer();
                        bul.OBSERV_ = StringTable.꽫();
                        // The weight is taken only from the column's extended property, when it is
                        // present and not null. Otherwise it stays 0.
                        decimal pesoBulto = 0;
                        decimal pesoTemp = 0;
                        if (col.ExtendedProperties != null && col.ExtendedProperties.ContainsKey(StringTable.꽭꿙()) && col.ExtendedProperties[StringTable.꽭꿙()] != null)
                        {
                            // The cast requires a boxed decimal. Any other type throws, and the
                            // catch then rolls back and returns that message.
                            pesoTemp = (decimal)col.ExtendedProperties[StringTable.꽭꿙()];
                            pesoBulto += pesoTemp;
                        }
                        bul.PESO_ = pesoBulto;
                        bul.RESPON_ = Environment.Usuario.NUMERO_;
                        if (!bul.Agregar())
                            throw new Exception("Error al agregar Bulto");
                        else
                        {

                            // Example: a non-package line holding 3 in the first package column
                            // and 2 in the second ends with 0 + 3 + 2 = 5 in the remainder column.
                            foreach (DataRow detalle in dtDetalle.Rows)
                            {
                                decimal cantidad = detalle[col.ColumnName].NNDecimal();
                                if (cantidad > decimal.Zero)//Si el bulto coloca algo
                                {
                                    det.NUMBUL_ = bul.NUMINT_;
                                    det.NUMDET_ = detalle[StringTable.꽼꽮()].NNInt32();
                                    det.CANTID_ = cantidad;
                                    if (!det.Agregar())
                                        throw new Exception("Error al agregar Detalle Bulto");
                                }
                                //Suma Remanente si no es Bulto.
                                if (detalle[StringTable.꾎()].NNInt16() != 1)//Si no es Bulto.
                                    detalle[StringTable.꽭꾱()] = detalle[StringTable.꽭꾱()].NNDecimal() + cantidad;
                            }
                        }
                    }
                }

                // This pass runs only after every package column has been added in, so each line's
                // remainder is final when it is written to PREPAR_.
                DETMOVNOCONART movDetalle = new DETMOVNOCONART(Environment);
                foreach (DataRow drRemanente in dtDetalle.Rows)
                {
                    //Actualiza Remanente si no es Bulto.
                    if (drRemanente[StringTable.꾎()].NNInt16() != 1)//Si no es Bulto.
                    {
                        // The line is identified by the StringTable.꽼꽮() column. That same value
                        // was used as NUMDET_ for the package details.
                        movDetalle.NUMINT_ = drRemanente[StringTable.꽼꽮()].NNInt32();
                        if (movDetalle.Validar())
                        {
                            movDetalle.PREPAR_ = drRemanente[StringTable.꽭꾱()].NNDecimal();
                            if (!movDetalle.Modificar())
                                throw new Exception("Error al actualizar remanente prop de mov Dep a Deposito");
                        }
                        // Called for every non-package line, with the PREPAR_ value held in
                        // movDetalle at this point.
                        AsociarLotesFIFO(movDetalle.NUMINT_, movDetalle.PREPAR_);
                    }
                }
                Environment.FinTransaccion();
            }
            catch (Exception ex)
            {
                // Any failure, including a false result from Agregar or Modificar turned into an
                // exception, undoes the whole save.
                Environment.RollbackTransaccion();
                mensaje = ex.Message;
            }
            return mensaje;
        }

        /// <summary>
        /// Borra los bultos ya grabados para las lineas de dtDetalle (su detalle, y el bulto que queda
        /// sin detalle), para que GrabarBultos los vuelva a armar sin duplicarlos.
        /// </summary>
        private void LimpiarBultos(DataTable dtDetalle)
        {
            // Works line by line. For each line, the package numbers must be read before its
            // DETBULTOS rows are deleted, or they could no longer be found.
            foreach (DataRow item in dtDetalle.Rows)
            {
                Environment.DB.ClearAllParameters();
                Environment.DB.AddParameter("@NUMDET", item[StringTable.꽼꽮()].NNInt32());
                // The same @NUMDET parameter serves both this query and the DELETE below, so no
                // parameter is cleared between them.
                DataTable bultos = Environment.Query("SELECT DISTINCT NUMBUL_ FROM DETBULTOS WHERE NUMDET_ = @NUMDET");
                if (!Environment.Execute("DELETE FROM DETBULTOS WHERE NUMDET_ = @NUMDET"))
                    throw new Exception("Error al borrar Detalle Bulto");
                foreach (DataRow bulto in bultos.Rows)
                {
                    Environment.DB.ClearAllParameters();
                    Environment.DB.AddParameter("@NUMBUL", bulto[0].NNInt32());
                    // A BULTOS row is removed only when no DETBULTOS row references it any more. A
                    // package still shared with a line outside dtDetalle is kept.
                    if (!Environment.Execute("DELETE FROM BULTOS WHERE NUMINT_ = @NUMBUL AND NOT EXISTS (SELECT 1 FROM DETBULTOS WHERE NUMBUL_ = @NUMBUL)"))
                        throw new Exception("Error al borrar Bulto");
                }
            }
            // Clears the last @NUMBUL or @NUMDET parameter so it is not carried into the next
            // command on Environment.DB.
            Environment.DB.ClearAllParameters();
        }



        /// <summary>
        /// Works only when Noc.EN.PH.Setear(StringTable.꽭꾝()) succeeds. The target states and the
        /// flag are read from TEXTO1_, MEMO2_ and BOOLE1_. Failed updates are logged and not
        /// thrown, so the caller gets no error.
        /// </summary>
        public void VerificaSiPasaAYaPreparado(ref MOVNOCONTABLES Noc, ref DETMOVNOCONART Det)
        {
            if (Noc.EN.PH.Setear(StringTable.꽭꾝()))
            {
                short estadoPendiente = Noc.EN.PH.TEXTO1_.NNInt16();
                short estadoPreparado = Noc.EN.PH.MEMO2_.NNInt16();
                bool verificaPorSinPedido = Noc.EN.PH.BOOLE1_.NNBoolean();
                //Busco detalle
                Det.Consultar(Det.dt, StringTable.꽭꾍() + Noc.NUMINT_);

                // Any detail with a positive prepared amount sets the prepared state to 0. If such
                // a detail's StringTable.꽭꽯() value is not 2, the pending state also becomes 0 and
                // the scan stops. Example: one detail prepared 5 with value 1 leaves both states
                // at 0, so the order's state is left unchanged.
                foreach (DataRow drDet in Det.dt.Rows)
                {
                    if (drDet[StringTable.꽭꾱()].NNDecimal() > decimal.Zero)//Solo si lo que preparo es mayor a cero
                    {
                        //Primero verifico si si el coincide con el estado de preparado con lo pedido(negativo por lo tanto no cumple la condicion de estar preparado)
                        estadoPreparado = 0;
                        //El detalle no cumple totalmente con lo que se pidio entonces pongo para que quede como pendiente
                        if (drDet[StringTable.꽭꽯()].NNInt16() != 2)//Si es reimprime nada hago
                        {
                            estadoPendiente = 0;
                            break;
                        }
                    }
                }

                // Uses the non-short-circuit & on two bools, which gives the same result as &&.
                // The prepared state survives only when no detail had a positive prepared amount.
                if (estadoPreparado > 0 & verificaPorSinPedido)//Lo pongo a preparado
                {
                    // Iterates a copy, so the rows being walked stay fixed even if Validar or
                    // Modificar change Det.dt.
                    foreach (DataRow dr in Det.dt.Copy().Rows)
                    {
                        Det.NUMINT_ = dr[StringTable.꽼꽮()].NNInt32();
                        if (Det.Validar())
                        {
                            // Closing a detail keeps its quantity in CANHIS_ and sets CANTID_ to
                            // zero.
                            Det.CANHIS_ = Det.CANTID_;
                            Det.CANTID_ = decimal.Zero;
                            Det.ESTADO_ = 4;//Cerrado
                            if (!Det.Modificar())
                                MyLogger.logger.Error("Problema al modificar detalle conversion lote serie");
                        }
                    }
                    Noc.ESTADO_ = estadoPreparado;
                    if (!Noc.Modificar())
                        MyLogger.logger.Error("Problema al pasar a estado preparado");

                }
                else//Dejo en pendiente
                    if (estadoPendiente > 0)
                {
                    // Reached when the prepared branch did not apply. The pending state survives
                    // only when every prepared detail had StringTable.꽭꽯() equal to 2, or when
                    // nothing was prepared and the flag is off.
                    Noc.ESTADO_ = estadoPendiente;
                    if (!Noc.Modificar())
                        MyLogger.logger.Error("Problema al pasar a estado Pendiente");
                }
            }
        }

        /// <summary>
        /// Writes MOVSERIALESNOCON rows for numint. Each stock row takes the smaller of its stock
        /// and what is still left to assign. Example: preparar 10 with stock rows of 4 and 8 gives
        /// 4, then 6, and then stops.
        /// </summary>
        public void AsociarLotesFIFO(int numint, decimal preparar)
        {
            //Busco lote a asociar
            Environment.AddParameter(StringTable.꾖(), numint);
            // The statement runs with numint bound as the StringTable.꾖() parameter, before the
            // stock query.
            Environment.Execute(StringTable.꽭꿎());

            string sqlStock = StringTable.꽭꾅();
            DataTable dtStock = Environment.Query(sqlStock);

            if (dtStock != null && dtStock.Rows.Count > 0)
            {
                // When preparar is zero or negative, or no stock rows come back, nothing is
                // inserted.
                if (preparar > decimal.Zero)//solo si difiere en FIFO
                {
                    MOVSERIALESNOCON movSerie = new MOVSERIALESNOCON(Environment) { NOCONT_ = numint };
                    // Rows are consumed in the order the query returns them. The single movSerie
                    // object is reused, and only NROSER_ and CANTID_ change between inserts.
                    foreach (DataRow item in dtStock.Rows)
                    {
                        movSerie.NROSER_ = item[StringTable.꽼꾼()].NNInt32();
                        decimal stockItem = item[StringTable.꽭꾴()].NNDecimal();
                        if (stockItem >= preparar)//Lo que preparo es menor a lo que hay en ese lote
                        {
                            movSerie.CANTID_ = preparar;
                            movSerie.Agregar();
                            break;
                        }
                        else
                        {
                            movSerie.CANTID_ = stockItem;
                            movSerie.Agregar();
                            // If the total stock is less than preparar, the loop ends with the
                            // rest left unassigned.
                            preparar -= stockItem;
                        }
                    }
                }
            }
        }
        #region Logica De Picking
        /// <summary>
        /// Returns true after commit, or false after rollback when any step throws. The exception
        /// itself is discarded. Because picking is passed by ref, the caller sees the newly
        /// assigned NUMINT_.
        /// </summary>
        public bool GrabarPicking(ref PICKING picking, DataTable dtDetPicking, short usrId, LOGS Log)
        {
            try
            {
                string resultado = StringTable.꽫();
                string asientosXml = StringTable.꽫();
                string noconXml = StringTable.꽫();
                // The picking number is taken inside the transaction, before the PICKING row and
                // its links that use it are inserted.
                Environment.DB.InicioTransaccion();
                picking.NUMINT_ = Environment.DB.Proximo(StringTable.꽭꿚(), StringTable.꽼꽮());
                if (!picking.Agregar(false, ref resultado))
                    throw new Exception(StringTable.꽭꾺() + resultado);

                PICKING_USER pickUser = new PICKING_USER(Environment) { NROPIC_ = picking.NUMINT_, USUARI_ = usrId };
                if (!pickUser.Agregar(false, ref resultado))
                    throw new Exception(StringTable.꽭꾙() + resultado);
                // Only rows whose StringTable.꽭꿡() column equals 1 are linked. Each such row links
                // a non-accounting movement when StringTable.꽼꽮() is non-zero, otherwise an
                // accounting entry when StringTable.꽭꿁() is non-zero. Rows where both are zero are
                // skipped.
                foreach (DataRow dr in dtDetPicking.Rows)
                {
                    if (dr[StringTable.꽭꿡()].NNInt32() == 1)
                    {
                        if (dr[StringTable.꽼꽮()].NNInt32() != 0)
                        {
                            PICKING_NOCON pickNocon = new PICKING_NOCON(Environment) { NROPIC_ = picking.NUMINT_, NOCONT_ = dr[StringTable.꽼꽮()].NNInt32() };
                            // The linked numbers are collected, each followed by StringTable.꾉꾍(),
                            // for the log text built after the loop.
                            noconXml += pickNocon.NOCONT_ + StringTable.꾉꾍();
                            if (!pickNocon.Agregar(false, ref resultado))
                                throw new Exception(StringTable.꽭꿠() + resultado);
                        }
                        else if (dr[StringTable.꽭꿁()].NNInt32() != 0)
                        {
                            PICKING_CONTA pickConta = new PICKING_CONTA(Environment) { NROPIC_ = picking.NUMINT_, ASIENT_ = dr[StringTable.꽭꿁()].NNInt32() };
                            asientosXml += pickConta.ASIENT_ + StringTable.꾉꾍();
                            if (!pickConta.Agregar(false, ref resultado))
                                throw new Exception(StringTable.꽭꾁() + resultado);
                        }
                    }
                }
                // The log receives the picking number and lists only the non-empty groups of
                // links. It is written before the commit, so a failure here also rolls the picking
                // back.
                Log.PKNUME_ = picking.NUMINT_;
                Log.OBSERV_ = Log.OBSERV_ + StringTable.꽭꾕() + picking.NUMINT_ + StringTable.꽯();
                Log.OBSERV_ += FuncionesComunes.NNString(String.IsNullOrEmpty(asientosXml) ? StringTable.꽫() : StringTable.꽭꾥() + asientosXml + StringTable.꽯());
                Log.OBSERV_ += FuncionesComunes.NNString(String.IsNullOrEmpty(noconXml) ? StringTable.꽫() : StringTable.꽭꾿() + noconXml + StringTable.꽯());
                Environment.GrabarLog(Log.CASOUS_, Log.OBSERV_, Log.PKNUME_, Log.PKTEXT_);
                bool result = true;
                Environment.DB.FinTransaccion();
                return result;
            }
            catch (Exception)
            {
                Environment.DB.RollbackTransaccion();
                return false;
            }
        }
        /// <summary>
        /// Removes the user link, every accounting link and every non-accounting link, then the
        /// picking itself. It commits only when picking.Eliminar succeeds. Otherwise it rolls back
        /// and returns false.
        /// </summary>
        public bool EliminarPicking(ref PICKING picking)
        {
            string resultado = StringTable.꽫();
            string asientosXml = StringTable.꽫();
            string noconXml = StringTable.꽫();
            PICKING_USER pickUser = new PICKING_USER(Environment);
            PICKING_NOCON pickNocon = new PICKING_NOCON(Environment);
            PICKING_CONTA pickConta = new PICKING_CONTA(Environment);
            // The transaction starts before the try, so the log text built before the try is
            // outside the rollback handling below.
            Environment.DB.InicioTransaccion();
            // logPicking and logFila refer to the same LOGS object. All text below is appended to
            // that one observation.
            LOGS logPicking, logFila = new LOGS(Environment) { CASOUS_ = StringTable.꽭꿊(), PKNUME_ = picking.NUMINT_ };
            logFila.OBSERV_ = StringTable.꽭꿟() + picking.TableName + StringTable.꽭꿋() + picking.NUMINT_ + StringTable.꽯();
            logPicking = logFila;
            picking.Validar();
            // Builds the log text from the picking row that Validar loaded. Values whose type name
            // matches StringTable.꽭꾓() are cut at the last StringTable.꽭꾳(). The StringTable.꽼꽮()
            // column is left out of the other values.
            foreach (DataColumn dc in picking.Columns)
            {
                var valor = picking.Rows[0][dc.ColumnName];
                if (valor.GetType().Name == StringTable.꽭꾓())
                    logPicking.OBSERV_ += dc.ColumnName + StringTable.꾉꽲() + valor.ToString().Substring(0, valor.ToString().LastIndexOf(StringTable.꽭꾳())) + StringTable.꽯();
                else if (dc.ColumnName != StringTable.꽼꽮())
                    logPicking.OBSERV_ += dc.ColumnName + StringTable.꾉꽲() + valor.NNString() + StringTable.꽯();
            }
            try
            {
                var sql = StringTable.꽭꽣() + picking.NUMINT_;
                // Reads the user from the first row of the query. If no row is returned, the
                // exception leads to the rollback in the catch.
                pickUser.USUARI_ = Environment.Query(sql).Rows[0][StringTable.꽭꾃()].NNInt16();
                pickUser.NROPIC_ = picking.NUMINT_;
                string resultadoDetalle = StringTable.꽫();
                pickUser.Eliminar(StringTable.꽫(), false, ref resultadoDetalle, null);
                logPicking.OBSERV_ += StringTable.꽭꾸() + pickUser.USUARI_ + StringTable.꽯();
                sql = StringTable.꽭꾛() + picking.NUMINT_;
                // Each link is deleted one at a time and its number is recorded for the log. The
                // results of these Eliminar calls are not checked.
                foreach (DataRow dtrow in Environment.Query(sql).Rows)
                {
                    pickConta.ASIENT_ = dtrow[StringTable.꽼꿞()].NNInt32();
                    pickConta.NROPIC_ = picking.NUMINT_;
                    pickConta.Eliminar(StringTable.꽫(), false, ref resultadoDetalle, null);
                    asientosXml += pickConta.ASIENT_ + StringTable.꾉꾍();
                }
                sql = StringTable.꽭꾰() + picking.NUMINT_;
                foreach (DataRow dtrow in Environment.Query(sql).Rows)
                {
                    pickNocon.NOCONT_ = dtrow[StringTable.꽼꾬()].NNInt32();
                    pickNocon.NROPIC_ = picking.NUMINT_;
                    pickNocon.Eliminar(StringTable.꽫(), false, ref resultadoDetalle, null);
                    noconXml += pickNocon.NOCONT_ + StringTable.꾉꾍();
                }
                logPicking.OBSERV_ += FuncionesComunes.NNString(String.IsNullOrEmpty(asientosXml) ? StringTable.꽫() : StringTable.꽭꾥() + asientosXml + StringTable.꽯());
                logPicking.OBSERV_ += FuncionesComunes.NNString(String.IsNullOrEmpty(noconXml) ? StringTable.꽫() : StringTable.꽭꾿() + noconXml + StringTable.꽯());
                // The picking row is deleted last, once its links are gone, and the accumulated
                // log text is passed along with it.
                if (picking.Eliminar(StringTable.꽫(), false, ref resultado, logPicking))
                    Environment.DB.FinTransaccion();
                else
                    throw new Exception(StringTable.꽭꾞() + resultado);
                return true;
            }
            catch (Exception)
            {
                Environment.DB.RollbackTransaccion();
                return false;
            }
        }
        /// <summary>
        /// Turns recognised keys into filter clauses appended to the SQL from StringTable.꽭꽬().
        /// Values are concatenated into the SQL text. Dates are reduced to their date part and
        /// formatted with StringTable.꽭꾇(). Any exception returns null.
        /// </summary>
        public DataTable ConsultarPicking(Dictionary<string, object> datos)
        {
            try
            {
                string numero = StringTable.꽫(), desde = StringTable.꽫(), hasta = StringTable.꽫(), cliente = StringTable.꽫(), vendedor = StringTable.꽫();
                // Keys that match none of the five constants are ignored.
                foreach (var dic in datos.Keys)
                {
                    if (dic == StringTable.꽭꽯())
                        numero = datos[dic].NNString();
                    else if (dic == StringTable.꽭꽾())
                        desde = StringTable.꿀() + datos[dic].NNDateTime().Date.ToString(StringTable.꽭꾇()) + StringTable.꿀();
                    else if (dic == StringTable.꽭꾼())
                        hasta = StringTable.꿀() + datos[dic].NNDateTime().Date.ToString(StringTable.꽭꾇()) + StringTable.꿀();
                    else if (dic == StringTable.꽸())
                        cliente = datos[dic].NNString();
                    else if (dic == StringTable.꽭꾡())
                        vendedor = datos[dic].NNString();
                }

                var filtro = StringTable.꽫();
                filtro = filtro + (String.IsNullOrEmpty(numero) ? StringTable.꽫() : StringTable.꽭꽷() + numero + StringTable.꾉꾚()) + (String.IsNullOrEmpty(desde) ? StringTable.꽫() : StringTable.꽭꽨() + desde + StringTable.꾉꾚()) + (String.IsNullOrEmpty(hasta) ? StringTable.꽫() : StringTable.꽭꾲() + hasta + StringTable.꾉꾚()) + (String.IsNullOrEmpty(cliente) ? StringTable.꽫() : StringTable.꽭꾟() + cliente + StringTable.꽭꾻()) + (String.IsNullOrEmpty(vendedor) ? StringTable.꽫() : StringTable.꽭꽢() + vendedor + StringTable.꾉꾚());
                // Removes everything from the last StringTable.꽭꿞() onward. When it is not found,
                // the filter is used as built.
                int ultimoSeparador = filtro.LastIndexOf(StringTable.꽭꿞());
                if (ultimoSeparador >= 0)
                    filtro = filtro.Remove(ultimoSeparador);
                // With no filter, the base query runs as it is. Otherwise StringTable.꽭꾩() joins
                // the filter to it.
                var sql = StringTable.꽭꽬() + (String.IsNullOrEmpty(filtro) ? StringTable.꽫() : StringTable.꽭꾩() + filtro);
                return Environment.Query(sql);
            }
            catch (Exception)
            { return null; }

        }
        /// <summary>
        /// CodCompro holds codes separated by ';'. Each code is used as given, without trimming, so
        /// the default keeps its leading space. Exceptions are rethrown wrapped under the
        /// StringTable.꽭꽸() message.
        /// </summary>
        public DataTable ConsultarSinPicking(Dictionary<string, object> datos, string CodCompro = " PED")
        {
            try
            {
                string desde = StringTable.꽫(), hasta = StringTable.꽫(), cliente = StringTable.꽫(), vendedorDesde = StringTable.꽫(), vendedorHasta = StringTable.꽫();
                foreach (var dic in datos.Keys)
                {
                    if (dic == StringTable.꽭꽾())
                        desde = StringTable.꿀() + datos[dic].NNDateTime().Date.ToString(StringTable.꽭꾇()) + StringTable.꿀();
                    else if (dic == StringTable.꽭꾼())
                        hasta = StringTable.꿀() + datos[dic].NNDateTime().Date.ToString(StringTable.꽭꾇()) + StringTable.꿀();
                    else if (dic == StringTable.꽭꽽())
                        cliente = datos[dic].NNString();
                    else if (dic == StringTable.꽭꾜())
                        vendedorDesde = datos[dic].NNString();
                    else if (dic == StringTable.꾉꿗())
                        vendedorHasta = datos[dic].NNString();
                }
                var filtro = StringTable.꽫();
                // Example: "PED;FAC" gives two entries, each wrapped in StringTable.꿀() and
                // followed by StringTable.꽭꾬().
                string[] compros = CodCompro.Split(';');
                var filtroComproSql = StringTable.꽫();
                for (int i = 0; i < compros.Length; i++)
                {
                    filtroComproSql += StringTable.꿀() + compros[i] + StringTable.꽭꾬();// concateno comproba
                }
                // Drops the text from the last StringTable.꾉꾍() onward, which removes what follows
                // the last code.
                filtroComproSql = filtroComproSql.Remove(filtroComproSql.LastIndexOf(StringTable.꾉꾍()));
                // Builds a positional list: from date, to date, customer, vendedorHasta, then
                // vendedorDesde. A missing date contributes StringTable.꽫(), and a missing
                // customer or seller contributes StringTable.꾉꾆().
                filtro = filtro + FuncionesComunes.NNString(String.IsNullOrEmpty(desde) ? StringTable.꽫() : desde) + StringTable.꾉꾍() + FuncionesComunes.NNString(String.IsNullOrEmpty(hasta) ? StringTable.꽫() : hasta) + StringTable.꾉꾍() + FuncionesComunes.NNString(String.IsNullOrEmpty(cliente) ? StringTable.꾉꾆() : cliente) + StringTable.꾉꾍() + FuncionesComunes.NNString(String.IsNullOrEmpty(vendedorHasta) ? StringTable.꾉꾆() : vendedorHasta) + StringTable.꾉꾍() + FuncionesComunes.NNString(String.IsNullOrEmpty(vendedorDesde) ? StringTable.꾉꾆() : vendedorDesde);

                // The positional filter and the code list are placed between the fixed SQL
                // fragments.
                var sql = StringTable.꽭꿉() + filtro + StringTable.꽭꽤() + filtroComproSql + StringTable.꾉꿁();
                DataTable dt = Environment.Query(sql);
                return dt;
            }
            catch (Exception ex)
            { throw new Exception(StringTable.꽭꽸(), ex); }

        }
        /// <summary>
        /// Binds NumPic as StringTable.꽭꾮() unless cBusqueda contains the StringTable.꽭꾑() key. A
        /// null cBusqueda always binds it. Errors are rethrown wrapped under StringTable.꽭꽪().
        /// </summary>
        public DataTable ConsultarDetPicking(Dictionary<string, object> cBusqueda, int NumPic = 0)
        {
            DataTable result = new DataTable();
            bool esPendientes = false;
            try
            {
                if (cBusqueda != null)
                {
                    if (cBusqueda.Keys.Contains(StringTable.꽭꾑()))//Pendientes de Picking
                    {
                        esPendientes = true;
                    }
                    else//Pendientes de Entrega
                    {
                        Environment.DB.AddParameter(StringTable.꽭꾮(), NumPic);
                    }
                }
                else
                {
                    Environment.DB.AddParameter(StringTable.꽭꾮(), NumPic);
                }

                // A null dictionary can never select the StringTable.꽭꾯() variant.
                bool esCumplido = cBusqueda != null ? cBusqueda.Keys.Contains(StringTable.꽭꾯()) : false;
                // The middle fragment is chosen by priority: the pending variant first, then the
                // StringTable.꽭꾯() variant, then the default.
                string sql = StringTable.꽭꾎();
                if (esPendientes)
                {
                    sql += StringTable.꽭꽮();
                }
                else if (esCumplido)
                {
                    sql += StringTable.꽭꿐();
                }
                else
                {
                    sql += StringTable.꽭꾄();
                }
                // StringTable.꽭꽹() is added unless the pending variant applies. StringTable.꽭꾾()
                // is added only when neither the pending nor the StringTable.꽭꾯() variant applies.
                sql = sql + StringTable.꽭꿅() + FuncionesComunes.NNString(esPendientes ? StringTable.꽫() : StringTable.꽭꽹()) + FuncionesComunes.NNString(esCumplido | esPendientes ? StringTable.꽫() : StringTable.꽭꾾()) + StringTable.꽭꿆();
                result = Environment.Query(sql);
            }
            catch (Exception ex)
            { throw new Exception(StringTable.꽭꽪(), ex); }

            return result;
        }
        /// <summary>
        /// Uses the same parameter rule as ConsultarDetPicking. The only variation is that
        /// StringTable.꽭꾶() is added when the StringTable.꽭꾑() key is absent.
        /// </summary>
        public DataTable ConsultarDetPickingSeriales(Dictionary<string, object> cBusqueda, int NumPic = 0)
        {
            DataTable result = new DataTable();
            bool esPendientes = false;
            try
            {
                if (cBusqueda != null)
                {
                    if (cBusqueda.Keys.Contains(StringTable.꽭꾑()))//Pendientes de Picking
                    {
                        esPendientes = true;
                    }
                    else//Pendientes de Entrega
                    {
                        Environment.DB.AddParameter(StringTable.꽭꾮(), NumPic);
                    }
                }
                else
                {
                    Environment.DB.AddParameter(StringTable.꽭꾮(), NumPic);
                }

                string sql = StringTable.꽭꽦();
                sql = sql + FuncionesComunes.NNString(esPendientes ? StringTable.꽫() : StringTable.꽭꾶()) + StringTable.꽭꿆();
                result = Environment.Query(sql);
            }
            catch (Exception ex)
            { throw new Exception(StringTable.꽭꽪(), ex); }

            return result;
        }

        #endregion
    }
}
