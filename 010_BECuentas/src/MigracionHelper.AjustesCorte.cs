using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

using App;



using BE_Comprobantes;



using BE_Queries;


using SylaVel;

using BE_Ventas;

using BE_Tesoreria;


using Comunes;

using FirebirdSql.Data;
using FirebirdSql.Data.Client;

using UtilData;


using Dapper;

using System.Data.Common;


using Serilog;


using SqlKata.Compilers;

using SqlKata.Execution;

namespace BE_Cuentas
{
    public partial class MigracionHelper
    {
        // Arma el detalle de dos imputaciones (debe y haber) sobre la cuenta bancaria para un asiento sin
        // cabecera de movimientos, y anota en el movimiento el reglón que le corresponde.
        private static System.Data.DataTable ArmarDetAsientoNuloBanco(string cuentaBancaria, string signoTipo, decimal monto, string observ, short cencos, MOVBANCOS movBanc)
        {
            System.Data.DataTable dtDet = new System.Data.DataTable();
            dtDet.Columns.Add(StringTable.꿔(), typeof(string)).AllowDBNull = true;
            dtDet.Columns.Add(StringTable.꽯(), typeof(string)).AllowDBNull = true;
            dtDet.Columns.Add(StringTable.꽼꾋(), typeof(decimal)).AllowDBNull = true;
            dtDet.Columns.Add(StringTable.꽼꽻(), typeof(decimal)).AllowDBNull = true;
            dtDet.Columns.Add(StringTable.꾊꿎(), typeof(decimal)).AllowDBNull = true;
            dtDet.Columns.Add(StringTable.꽲꽾(), typeof(string)).AllowDBNull = true;
            dtDet.Columns.Add(StringTable.꾊꾅(), typeof(int)).AllowDBNull = true;
            dtDet.Columns.Add(StringTable.꾉꾣(), typeof(int)).AllowDBNull = true;
            dtDet.Columns.Add(StringTable.꾊꾴(), typeof(string)).AllowDBNull = true;
            dtDet.Columns.Add(StringTable.꾊꿚(), typeof(int)).AllowDBNull = true;

            // A null sign is treated like the value used for a null string, so REGLON_ still gets
            // set and the loop never fails on the comparison.
            string signo = (signoTipo ?? StringTable.꾢()).Trim();
            // Always exactly two rows with the same account, note and cost centre: row 1 carries
            // the amount in the first amount column and row 2 in the second, so the entry balances
            // for any amount, including zero or a negative one.
            for (int i = 1; i <= 2; i++)
            {
                System.Data.DataRow dr = dtDet.NewRow();
                dr[StringTable.꿔()] = cuentaBancaria;
                dr[StringTable.꽲꽾()] = observ;
                dr[StringTable.꾉꾣()] = cencos;
                dr[StringTable.꾊꾅()] = i;
                if (i == 1)
                {
                    dr[StringTable.꽼꾋()] = monto;
                    dr[StringTable.꽼꽻()] = decimal.Zero;
                }
                else
                {
                    dr[StringTable.꽼꾋()] = decimal.Zero;
                    dr[StringTable.꽼꽻()] = monto;
                }
                dr[StringTable.꾊꿎()] = decimal.One;
                // Only the first row reached while the sign differs from this value is written
                // into REGLON_, and the sign is then forced to it, so the second row can never
                // overwrite it. With a differing sign REGLON_ ends as 1, the debit row; with a
                // matching sign it ends as 2, the credit row.
                if (signo != StringTable.꽼꾌())
                {
                    movBanc.REGLON_ = FuncionesComunes.NNInt16(i);
                    signo = StringTable.꽼꾌();
                }
                else
                {
                    signo = StringTable.꽲꾰();
                }
                dtDet.Rows.Add(dr);
            }
            // Rows are accepted so the table goes out with no pending changes, and callers see
            // them as existing rows rather than inserts.
            dtDet.AcceptChanges();

            return dtDet;
        }

        // Control del arrastre de saldos de bancos: compara el saldo del libro banco al corte de cada banco
        // en el origen contra el saldo por banco que informa el destino a la fecha de inicio.
        // Devuelve "" si todo coincide; si no, la lista de bancos con su diferencia.
        private string ControlarArrastreSaldosBancos(SylaVel.Entorno ori, SylaVel.Entorno dest, System.DateTime fechaCorte, System.DateTime fechaInicio)
        {
            System.Data.DataTable dtOri = ObtenerSaldosLibroBancoAFecha(ori, fechaCorte);

            // Saldo por banco en el destino (a la fecha de inicio).
            dest.AddParameter(StringTable.꾊꾍(), fechaInicio);
            dest.AddParameter(StringTable.꾊꽩(), StringTable.꾊꽧());
            System.Data.DataTable dtDest = dest.Query(StringTable.꾊꾺());

            System.Collections.Generic.Dictionary<short, decimal> dController = new System.Collections.Generic.Dictionary<short, decimal>();
            if (dtDest != null)
            {
                foreach (System.Data.DataRow row in dtDest.Rows)
                {
                    short cuentabancaria = FuncionesComunes.NNInt16(row[StringTable.꾍()]);
                    decimal saldo = Math.Round(FuncionesComunes.NNDecimal(row[StringTable.꽼꾒()]), 2, MidpointRounding.AwayFromZero);
                    // Both sides are rounded to 2 decimals away from zero before comparing, so
                    // 10.005 and 10.01 count as equal. If a bank repeats, the last row wins.
                    dController[cuentabancaria] = saldo;
                }
            }

            System.Collections.Generic.List<string> diferencias = new System.Collections.Generic.List<string>();
            if (dtOri != null)
            {
                // Only banks present in the source are checked; a bank that exists only in the
                // destination is never reported.
                foreach (System.Data.DataRow rOri in dtOri.Rows)
                {
                    short cuentabancaria = FuncionesComunes.NNInt16(rOri[StringTable.꾍()]);
                    string descri = FuncionesComunes.NNString(rOri[StringTable.꾊꾂()]);
                    decimal saldoOri = Math.Round(FuncionesComunes.NNDecimal(rOri[StringTable.꽼꾒()]), 2, MidpointRounding.AwayFromZero);

                    decimal saldoCnt;
                    // A bank missing from the destination leaves the balance at zero, so it is
                    // reported only when its source balance is not zero as well.
                    dController.TryGetValue(cuentabancaria, out saldoCnt);

                    if (saldoOri != saldoCnt)
                    {
                        diferencias.Add(string.Format(StringTable.꾊꾙(), descri, saldoOri, saldoCnt));
                    }
                }
            }

            if (diferencias.Count == 0)
            {
                return StringTable.꾢();
            }
            else
            {
                return $"{StringTable.꾊꿡()}{string.Join(StringTable.꽼꽮(), diferencias)}";
            }
        }

        // Quita del COMPOR del comprobante indicado las claves que no corresponden al corte y, si cambió,
        // lo graba e informa.
        private void QuitarComporIlogicoCorte(SylaVel.Entorno ent, string codigo)
        {
            if (string.IsNullOrWhiteSpace(codigo)) return;
            COMPROBANTES compro = new COMPROBANTES(ent) { CODIGO_ = codigo.Trim() };
            if (!compro.Validar()) return;

            string comporActual = compro.COMPOR_ ?? StringTable.꾢();
            string comporNuevo = QuitarClavesCompor(comporActual, StringTable.꾊꿠(), StringTable.꾊꿁(), StringTable.꾊꾁());
            // The voucher is saved and reported only when a key was actually removed; ordering,
            // spacing or a missing trailing separator alone also produce a change, because the
            // result is rebuilt.
            if (comporNuevo == comporActual) return;

            compro.COMPOR_ = comporNuevo;
            compro.Modificar();
            EstructuraOutput?.Invoke(FuncionesComunes.Now().ToShortTimeString() + StringTable.꾊꾕() + codigo.Trim() + StringTable.꾊꾥(), 0, 0);
        }

        // Quita del campo COMPOR un juego de letras-clave (formato 'CLAVE=VALOR;'), conservando el resto
        // de los parámetros. Devuelve el COMPOR sin esas claves (cadena vacía si solo traía esas).
        // Las claves se comparan sin distinguir mayúsculas/minúsculas.
        private static string QuitarClavesCompor(string compor, params string[] claves)
        {
            // An empty or blank value always gives back the empty-string value, even when no keys
            // are passed.
            if (string.IsNullOrWhiteSpace(compor)) return StringTable.꾢();
            System.Collections.Generic.HashSet<string> aQuitar = new System.Collections.Generic.HashSet<string>(
                claves.Select(c => c.ToUpperInvariant()));
            List<string> mantener = compor.Split(';')
                .Select(p => p.Trim())
                .Where(p => p.Length > 0)
                .Where(p =>
                {
                    int eq = p.IndexOf('=');
                    // A part without '=' is treated as a bare key, so "ABC" is removed just like
                    // "ABC=1".
                    string clave = (eq < 0 ? p : p.Substring(0, eq)).Trim().ToUpperInvariant();
                    return !aQuitar.Contains(clave);
                })
                .ToList();
            if (mantener.Count == 0) return StringTable.꾢();
            // Parts are trimmed, empty parts are dropped and the separator is appended after the
            // last one. Example: " A=1;;B=2 " with key B gives "A=1" plus the separator.
            return string.Join(StringTable.꾉꾩(), mantener) + StringTable.꾉꾩();
        }

        // Prepara la caja registradora para los asientos de corte: busca un turno abierto en la caja por
        // defecto del comprobante o en cualquier caja y, si no hay, abre uno en la caja del sistema.
        // Devuelve el turno a usar (0 si no hay turno).
        private int AsegurarTurnoCajaCorte(SylaVel.Entorno ent, string codigoCompro)
        {
            BE_Comprobantes.BEComproCon comproCon = new BE_Comprobantes.BEComproCon(ent);
            if (!string.IsNullOrWhiteSpace(codigoCompro))
                comproCon.Codigo = codigoCompro;       // activa la config del COMPRO de corte
            BE_Tesoreria.BETesoreria beTesoria = comproCon.TesoreriaHelper;

            short cajaXDef = comproCon.CajaXDefecto;
            // The voucher's default register is tried first so the entries go to the shift the
            // voucher is configured for; 0 or less means no default.
            if (cajaXDef > 0)
            {
                int turno = beTesoria.ObtenerTurnoCajaAbierta(cajaXDef, false);
                if (turno != 0) return turno;
            }
            // Register 0 asks for an open shift on any register, which serves as the fallback
            // before a new shift is opened.
            int turnoCompro = beTesoria.ObtenerTurnoCajaAbierta(0, false);
            if (turnoCompro != 0) return turnoCompro;

            // No hay turno: abre uno contra la caja del sistema.
            System.Data.DataTable dtCaja = ent.Query("SELECT CODIGO_ FROM CIERRESZ_X_CAJAS WHERE SISTEMAP_=1 ORDER BY CODIGO_ ROWS 1");
            if (dtCaja == null || dtCaja.Rows.Count == 0 || dtCaja.Rows[0].IsNull(0))
            {
                EstructuraOutput?.Invoke($"{FuncionesComunes.Now().ToShortTimeString()} ⚠ No hay caja registradora del sistema: " +
                    $"no se abrió turno y los asientos de corte imprimirán su comprobante interno en lugar de 'o/f'.", 0, 0);
                // Returning 0 means no shift; as the message says, the cut-over entries then print
                // their internal voucher.
                return 0;
            }
            int caja = FuncionesComunes.NNInt32(dtCaja.Rows[0][0]);
            try
            {
                int turnoNuevo = beTesoria.AbrirTurnoCaja(caja, (int)ent.Usuario.NUMERO_);
                EstructuraOutput?.Invoke($"{FuncionesComunes.Now().ToShortTimeString()} Apertura del turno de caja {turnoNuevo} (caja {caja}) para emitir los asientos de corte.", 0, 0);
                return turnoNuevo;
            }
            catch (Exception e)
            {
                // Opening a shift failing does not stop the migration; it is logged and handled
                // the same as having no system register.
                EstructuraOutput?.Invoke($"{FuncionesComunes.Now().ToShortTimeString()} ⚠ No se pudo abrir el turno de caja para los asientos de corte (imprimirán su comprobante interno): {e.Message}", 0, 0);
                return 0;
            }
        }

        public delegate void EstructuraOutputEventHandler(string msg, int tot, int avance);
    }
}
