/*
 * Writes the detail records tied to the entry being saved: settlement lines, tax lines and
 * back-references on earlier tax lines. It also reads a line balance. Each save method reads a
 * DataTable member and does nothing when that table is null or has no rows. Any failed write
 * throws an Exception, so the caller sees it. GrabarDetLiq reads Asi.NUMERO_ and the tax methods
 * read Cab.ASIENT_, so those values must be set before these methods are called.
 */
using System;
using System.Data;
using Comunes;
using SylaVel;
using BE_Stock;
using BE_Tesoreria;

namespace BE_Comprobantes
{
    public partial class BEComproCon : BEComprobantes
    {
        #region Miembros - Contable

        /// <summary>
        /// Chooses one of two paths by whether DtLiq has a certain column. If the column is
        /// present, matching rows are inserted one by one through DET_LIQUIDACIONES_X_MONTO and the
        /// method returns. Otherwise a fixed SQL statement runs once for every row.
        /// </summary>
        private void GrabarDetLiq()
        {
            string error_ = I.꽻();
            if (DtLiq != null && DtLiq.Rows.Count > 0)
            {//Grabar Det Liquidaciones de pagos de retribuciones al personal
                if (DtLiq.Columns.Contains(I.꾋꾙()))
                {//old
                    DET_LIQUIDACIONES_X_MONTO objCL;
                    // One object is reused for every row, which is sound only because all five
                    // fields are assigned before each Agregar call.
                    objCL = new DET_LIQUIDACIONES_X_MONTO(EN);

                    // Only rows that match the filter expression are inserted; the other rows are
                    // skipped.
                    foreach (DataRow oR in DtLiq.Select(I.꾋꿡()))
                    {
                        //old
                        objCL.DETREM_ = oR[I.꾋꿠()].NNInt32();
                        objCL.ASIENT_ = oR[I.꾉꾅()].NNInt32();
                        objCL.REGLON_ = oR[I.꾔꽷()].NNInt16();
                        objCL.MONTO_ = oR[I.꾋꿁()].NNDecimal();
                        objCL.COMLIQ_ = Asi.NUMERO_;

                        if (!objCL.Agregar(default, ref error_))
                        {
                            throw new Exception(I.꾋꾁() + oR[I.꾉꾅()].NNInt32() + I.꾋꾕() + oR[I.꾋꿠()].NNInt32() + 
                                I.꾊꾇() + error_);
                        }
                    }

                    // Returning here keeps the SQL path below from writing the same rows a second
                    // time.
                    return;
                }//eof old


                string sql_ = I.꾋꾥();

                foreach (DataRow oR in DtLiq.Rows)
                {
                    // Parameters are cleared at the start of each row, so the three values are
                    // bound fresh for that row.
                    EN.DB.ClearAllParameters();

                    EN.DB.AddParameter(I.꿑(), oR[I.꾉꾅()].NNInt32());
                    EN.DB.AddParameter(I.꾨(), oR[I.꾔꽷()].NNInt32());

                    EN.DB.AddParameter(I.꾢꿌(), Asi.NUMERO_);

                    // A failed execute stops the loop at that row, and rows written before it are
                    // not undone in this method.
                    if (!EN.DB.Execute(sql_, default, ref error_))
                    {
                        throw new Exception(I.꾋꾿() + oR[I.꾉꾅()].NNInt32() +
                        I.꾋꿊() + Asi.NUMERO_ + I.꾊꾇() + error_);
                    }
                }
            }
        }//Eof GrabarDetLiq()

        /// <summary>
        /// Adds one tax detail line for each row of DtDetImp() whose amount is nonzero, under entry
        /// Cab.ASIENT_ with LIQPRO_ set to 0. Any failure is rethrown wrapped, with the original
        /// kept as the inner exception.
        /// </summary>
        private void GrabarPercepciones()
        {
            string error_ = I.꽻();
            try 
            {
                // DtDetImp() is called once for each check and again for the loop, so it runs up
                // to three times.
                if (DtDetImp() != null && DtDetImp().Rows.Count > 0)
                {
                    DETIMPUESTOS objCL = new DETIMPUESTOS(EN);
                    foreach (DataRow oR in DtDetImp().Rows)
                    {
                        // A row whose amount is 0.00 produces no line.
                        if (oR[I.꾔꽤()].NNDecimal() != 0)
                        {
                            objCL.ASIENTO_ = Cab.ASIENT_;
                            objCL.NUMIMP_ = oR[I.꾋꿟()].NNInt32();
                            objCL.BASEIM_ = oR[I.꽫꾋()].NNDecimal();
                            objCL.ALICUO_ = oR[I.꾋꿋()].NNDecimal();
                            objCL.MONTO_ = oR[I.꾔꽤()].NNDecimal();
                            objCL.LIQPRO_ = 0;
                            if (!objCL.Agregar(default, ref error_))
                            {
                                throw new Exception(error_);
                            }
                        }
                    }
                }
            }
            catch (Exception err_) 
            {
                throw new Exception(I.꾋꾓(), err_);
            }
        }//eof GrabarPercepciones()
        /// <summary>
        /// Finds existing tax lines by entry number and tax number from each row of two tables, and
        /// sets their LIQPRO_ to Cab.ASIENT_.
        /// </summary>
        private void GrabarInfoPercepciones()
        {
            if (DtInfoPerIBR != null && DtInfoPerIBR.Rows.Count > 0)
            {
                DETIMPUESTOS objCL = new DETIMPUESTOS(EN);
                foreach (DataRow oR in DtInfoPerIBR.Rows)
                {
                    objCL.ASIENTO_ = oR[I.꾢꾐()].NNInt32();
                    objCL.NUMIMP_ = oR[I.꾋꿟()].NNInt32();
                    // In this first table, a row that fails Validar is skipped without notice and
                    // the result of Modificar is ignored. The second table throws in both of these
                    // cases.
                    if (objCL.Validar())
                    {
                        objCL.LIQPRO_ = Cab.ASIENT_;
                        objCL.Modificar();
                    }
                }
            }
            if (DtInfoPerMun != null && DtInfoPerMun.Rows.Count > 0)
            {
                DETIMPUESTOS objCL = new DETIMPUESTOS(EN);
                foreach (DataRow oR in DtInfoPerMun.Rows)
                {
                    objCL.ASIENTO_ = oR[I.꾢꾐()].NNInt32();
                    objCL.NUMIMP_ = oR[I.꾋꿟()].NNInt32();
					
                    if (objCL.Validar())
                    {
                        objCL.LIQPRO_ = Cab.ASIENT_;
                        if (!objCL.Modificar())
                        {
                            throw new Exception(I.꾋꾳());
                        }
                    }
					else
					{
						throw new Exception(I.꾋꽣());
					}
                }
            }
        }//EOF GrabarInfoPercepciones()

        /// <summary>
        /// Builds a query by appending id to one of two prefixes, using the second prefix when
        /// Com.DESCPR_ is true, and returns its decimal result. For example, id 7 gives the chosen
        /// prefix followed by "7".
        /// </summary>
        public decimal ObtenerSaldoLineaNoc(int id)
        {
            string var_ = I.꾋꾃() + id.ToString();
            if (Com.DESCPR_)
            {
                var_ = I.꾋꾸() + id.ToString();
            }
            return EN.DB.GetDecimal(var_);
        }//EOF ObtenerSaldoLineaNoc
        #endregion
    }//Eof Class 
}
