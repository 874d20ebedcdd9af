/*
 * Records cash-register bookkeeping: opening, closing and reopening register turns, storing the
 * banknote count of a turn's close, and posting balanced ledger entries when cash moves between
 * registers or carries over between turns. Every posting follows the same path: take a number from
 * the GENASIEN generator, add an ASIENTOS header, link it to one or more turns through ASIXCAJA,
 * then add DETASIENTOS lines whose debit and credit totals must match to two decimals. Most
 * methods open, commit and roll back their own transaction on Environment.DB. NoAtomico, or an
 * already-active transaction, lets a caller nest them inside a larger one. The Cajas, MovCajas and
 * Billetes properties are shared state that several methods overwrite, so callers should read them
 * right after the call that set them.
 */
using SylaVel;
using Comunes;
using System;
using System.Data;
using System.Linq;

namespace BE_Tesoreria
{
  public partial class BETesoreria
  {
    /// <summary>
    /// Shared context passed to every entity this class creates; it supplies the database, the
    /// current user, server date and time, parameters and logging.
    /// </summary>
    public SylaVel.Entorno Environment;
    /// <summary>
    /// Backing fields for the lazily built Cajas, MovCajas and Billetes properties. They stay null
    /// until first read, or until a method or caller assigns them.
    /// </summary>
    private CAJAS cajas_;
    private MOVCAJAS movCajas_;
    private BILLETES billetes_;
    private readonly string PayUTestURL = "https://sandbox.ippayweb.com.uy/ci/v2.0.1/rest/ci/pagos/avanzado";

    public BETesoreria(Entorno valEN)
    {
      this.Environment = valEN;
    }

    /// <summary>
    /// Builds a CAJAS on first read using the current Environment. A later change to Environment
    /// does not rebuild an instance that already exists.
    /// </summary>
    public CAJAS Cajas
    {
      get
      {
        if (this.cajas_ == null)
          this.cajas_ = new CAJAS(this.Environment);
        return this.cajas_;
      }
      set
      {
        this.cajas_ = value;
      }
    }

    public MOVCAJAS MovCajas
    {
      get
      {
        if (this.movCajas_ == null)
          this.movCajas_ = new MOVCAJAS(this.Environment);
        return this.movCajas_;
      }
      set
      {
        this.movCajas_ = value;
      }
    }

    public BILLETES Billetes
    {
      get
      {
        if (this.billetes_ == null)
          this.billetes_ = new BILLETES(this.Environment);
        return this.billetes_;
      }
      set
      {
        this.billetes_ = value;
      }
    }

    /// <summary>
    /// When true, GrabarEgresoDeCambio and GrabarIngresoDeCambio neither start, commit nor roll
    /// back a transaction, so the caller must own one. The other methods ignore it.
    /// </summary>
    public bool NoAtomico { get; set; }

    /// <summary>
    /// Saves the banknote count for turn NroMov. Each row gives a denomination type (TIPCOM) and a
    /// quantity (CANTID), and the whole save runs in one transaction that is rolled back before the
    /// exception is rethrown.
    /// </summary>
    public bool AgregarC(DataTable dt, int NroMov)
    {
      bool flag;
      try
      {
        this.Environment.DB.InicioTransaccion();
        if (dt.Rows.Count > 0)
        {
          // The single Billetes instance is refilled for every row, so after the loop it still
          // holds the last row's values.
          foreach (System.Data.DataRow row in (InternalDataCollectionBase) dt.Rows)
          {
            this.Billetes.CAJA_ = NroMov;
            this.Billetes.TIPO_ = FuncionesComunes.NNInt16(row["TIPCOM"]);
            this.Billetes.CANTID_ = FuncionesComunes.NNInt16(row["CANTID"]);
            // Rows with a quantity of zero or less are skipped without error. For example, rows
            // with CANTID 5, 0 and 2 store two records. The quantity is read as Int16 for storage
            // but as Int32 for this test.
            if (FuncionesComunes.NNInt32(row["CANTID"]) > 0 && !this.Billetes.Agregar())
              throw new Exception("Error al agregar el billete  "  + Convert.ToString(row["TIPCOM"]));
          }
        }
        else
          throw new Exception("No se puede crear el Cierre por no tener detalle de Billetes");
        // An audit log entry with the turn number as its observation is written inside the same
        // transaction, so it is rolled back along with the notes.
        new LOGS(this.Environment)
        {
          USUARI_ = this.Environment.Usuario.NUMERO_,
          OBSERV_ = NroMov.ToString()
        }.Agregar();
        this.Environment.DB.FinTransaccion();
        flag = true;
      }
      catch (Exception ex)
      {
        this.Environment.DB.RollbackTransaccion();
        throw ex;
      }
      return flag;
    }

    /// <summary>
    /// Replaces the banknote count of a turn: it deletes every BILLETES row for the turn, then
    /// inserts the new rows as AgregarC does. Unlike AgregarC, any failure is swallowed and
    /// reported only as false after a rollback, so the exception message never reaches the caller.
    /// </summary>
    public bool ModificarC(DataTable poDt, int piNroMov)
    {
      try
      {
        this.Environment.DB.InicioTransaccion();
        this.Environment.DB.ClearAllParameters();
        this.Environment.DB.AddParameter<int>("NRMOVI", piNroMov);
        // The delete and the reinsertion share one transaction, so when the table is empty or an
        // insert fails, the rollback restores the old rows.
        if (!this.Environment.DB.Execute("DELETE FROM BILLETES WHERE CAJA = @NRMOVI"))
          throw new Exception("No se puede crear el Cierre para esta caja refresque el panel.");
        if (poDt.Rows.Count > 0)
        {
          foreach (System.Data.DataRow row in (InternalDataCollectionBase) poDt.Rows)
          {
            this.Billetes.CAJA_ = piNroMov;
            this.Billetes.TIPO_ = FuncionesComunes.NNInt16(row["TIPCOM"]);
            this.Billetes.CANTID_ = FuncionesComunes.NNInt16(row["CANTID"]);
            if (FuncionesComunes.NNInt32(row["CANTID"]) > 0 && !this.Billetes.Agregar())
              throw new Exception("Error al agregar el billete  " + Convert.ToString(row["TIPCOM"]));
          }
        }
        else
          throw new Exception("No se puede crear el Cierre por no tener detalle de Billetes");
        new LOGS(this.Environment)
        {
          USUARI_ = this.Environment.Usuario.NUMERO_,
          OBSERV_ = piNroMov.ToString()
        }.Agregar();
        this.Environment.DB.FinTransaccion();
        return true;
      }
      catch (Exception)
      {
        this.Environment.DB.RollbackTransaccion();
        return false;
      }
    }

    /// <summary>
    /// Posts the entry that takes the cash balances of turn turnOrigen out of that turn and into
    /// the account configured in parameter DEPOSI (MEMO1), and returns the new entry number.
    /// Balances come from the turn record's CMONE1_, CMONE2_ and COTRAS_ fields.
    /// </summary>
    public int GrabarEgresoDeCambio(int turnoOrigen)
    {
      Decimal num1 = new Decimal();
      Decimal num2 = new Decimal();
      try
      {
        // The transaction is skipped under NoAtomico, but validation failures further down still
        // throw, so the caller must roll back its own transaction.
        if (!this.NoAtomico)
          this.Environment.DB.InicioTransaccion();
        MOVCAJAS movcajas = new MOVCAJAS(this.Environment) { NROMOV_ = turnoOrigen };
        if (!movcajas.Validar())
          throw new Exception("No se pudo validar el turno de caja indicado");
        // SetearParametro loads the DEPOSI parameter into Environment.Parametro. MEMO1_ holds the
        // account code that receives the transfer, and an empty code stops the posting before
        // anything is written.
        if (!this.Environment.SetearParametro("DEPOSI") || string.IsNullOrEmpty(this.Environment.Parametro.MEMO1_))
          throw new Exception("No hay configurada una cuenta de caja para imputar el traspaso");
        PLANCUENTAS planCuentas = new PLANCUENTAS(this.Environment) { CUENTA_ = this.Environment.Parametro.MEMO1_ };
        if (!planCuentas.Validar())
          throw new Exception("No se pudo validar la cuenta del plan de cuentas indicada");
        // The entry number is used for both NUMERO_ and ASINUM_ of the header and for every detail
        // line added below.
        int num3 = this.Environment.DB.Gen_ID("GENASIEN", 1);
        ASIENTOS asientos1 = new ASIENTOS(this.Environment)
        {
          NUMERO_ = num3,
          FECHA_ = this.Environment.FechaServer(),
          CONCEP_ = "Egreso de Cambio",
          TIPO_ = (short) 1,
          OCULTA_ = false,
          DEPOSI_ = this.Environment.Usuario.DEPOSI_,
          ASIDEP_ = this.Environment.Usuario.DEPOSI_,
          ASINUM_ = num3,
          RESPON_ = this.Environment.Usuario.NUMERO_,
          UNINEG_ = (short) 1,
          FECING_ = this.Environment.FechaServer(),
          HORA_ = this.Environment.HoraServer(),
          PRESUP_ = false,
          SUBTIP_ = (short) 0
        };
        if (!asientos1.Agregar())
          throw new Exception("No se puede crear el asiento de egreso para la moneda seleccionada");
        int NUMERO_ = asientos1.NUMERO_;
        // Links the new entry to the origin turn, so the entry shows up among that turn's
        // movements.
        if (!new ASIXCAJA(this.Environment)
        {
          ASIENT_ = num3,
          NROMOV_ = turnoOrigen
        }.Agregar())
          throw new Exception("No se puede asociar el asiento a la caja de origen");
        // dataTable1 holds the register accounts of the configured account and dataTable2 holds
        // the cash movements of the turn. IMPORTE in both is filled in below before they are
        // combined into detail lines.
        DataTable dataTable1 = this.ConsultarCtasCajaParaTraspaso(0, planCuentas.CUENTA_);
        DataTable dataTable2 = this.ConsultarMovEfectivoPorTurno(turnoOrigen, false, false);
        foreach (DataRow row1 in (InternalDataCollectionBase) dataTable2.Rows)
        {
          DataRow row = row1;
          Decimal num4;
          // Currency code 1 takes CMONE1_ and code 2 takes CMONE2_. Every other code, including a
          // null one (NNInt32 turns it into 0 or similar), takes COTRAS_, so all further
          // currencies share a single balance.
          switch (Comunes.FuncionesComunes.NNInt32(row1["CODMDA"]))
          {
            case 1:
              num4 = movcajas.CMONE1_;
              break;
            case 2:
              num4 = movcajas.CMONE2_;
              break;
            default:
              num4 = movcajas.COTRAS_;
              break;
          }
          row["IMPORTE"] = (object) num4;
          // Copies the amount into each account row of the same currency. If several account rows
          // share a currency, each receives the full amount.
          foreach (DataRow row2 in (InternalDataCollectionBase) dataTable1.Rows)
          {
            if (Comunes.FuncionesComunes.NNInt32(row2["CODMDA"]) == Comunes.FuncionesComunes.NNInt32(row1["CODMDA"]))
              row2["IMPORTE"] = row1["IMPORTE"];
          }
        }
        // The two null arguments are the optional extra tables of CrearDetAsiTraspaso. Its result
        // supplies the CUENTA, CENCOS, EGRESO, INGRESO, DESCRI, CONTRA and CODMDA columns read
        // below.
        DataTable dataTable3 = this.CrearDetAsiTraspaso(dataTable1, dataTable2, (DataTable) null, (DataTable) null);
        DETASIENTOS detasientos = new DETASIENTOS(this.Environment)
        {
          NUMERO_ = num3,
          REGLON_ = (short) 0
        };
        // One DETASIENTOS object is reused for every line. Fields that are not assigned on a given
        // row, such as TASA_ when CONTRA is not 1, keep the value from the previous row.
        foreach (DataRow row in (InternalDataCollectionBase) dataTable3.Rows)
        {
          // Line numbers start at 1 and go up by one per row. checked makes an overflow past Int16
          // raise an exception instead of wrapping around.
          detasientos.REGLON_ = Comunes.FuncionesComunes.NNInt16(checked (detasientos.REGLON_ + 1));
          detasientos.CUENTA_ = row["CUENTA"].ToString();
          detasientos.CENCOS_ = Comunes.FuncionesComunes.NNInt16(row["CENCOS"]);
          // A non-zero EGRESO decides the line: a positive value goes to DebeHaber[0] and a
          // negative one to DebeHaber[1], always with the absolute amount. Otherwise INGRESO is
          // used with the sides reversed. For example, EGRESO -50 gives MONTO_ 50 on DebeHaber[1],
          // and EGRESO 0 with INGRESO 30 gives 30 on DebeHaber[1].
          if (Comunes.FuncionesComunes.NNDecimal(row["EGRESO"]) != Decimal.Zero)
          {
            detasientos.MONTO_ = Math.Abs(Comunes.FuncionesComunes.NNDecimal(row["EGRESO"]));
            detasientos.TIPO_ = FuncionesComunes.IIf(Comunes.FuncionesComunes.NNDecimal(row["EGRESO"]) > Decimal.Zero, (object) Entorno.DebeHaber[0], (object) Entorno.DebeHaber[1]).ToString();
          }
          else
          {
            detasientos.MONTO_ = Math.Abs(Comunes.FuncionesComunes.NNDecimal(row["INGRESO"]));
            detasientos.TIPO_ = FuncionesComunes.IIf(Comunes.FuncionesComunes.NNDecimal(row["INGRESO"]) > Decimal.Zero, (object) Entorno.DebeHaber[1], (object) Entorno.DebeHaber[0]).ToString();
          }
          detasientos.OBSERV_ = row["DESCRI"].ToString();
          // Only rows flagged CONTRA = 1 get an exchange rate: currency 1 gets rate 1, and any
          // other currency gets ObtenerTasa from that currency to currency 1 with a default
          // DateTime as the date.
          if (Comunes.FuncionesComunes.NNInt32(row["CONTRA"]) == 1)
          {
            if (Comunes.FuncionesComunes.NNInt32(row["CODMDA"]) != 1)
              detasientos.TASA_ = this.ObtenerTasa(Comunes.FuncionesComunes.NNInt32(row["CODMDA"]), 1, new DateTime());
            else
              detasientos.TASA_ = Decimal.One;
          }
          // Each line is saved before it is added to the totals, so an unbalanced entry is caught
          // only after all its lines are written. The rollback in the catch removes them.
          if (!detasientos.Agregar())
            throw new Exception("No se puede crear el detalle del traspaso");
          if (detasientos.TIPO_ == Entorno.DebeHaber[0])
            num1 = num1 + detasientos.MONTO_;
          else
            num2 = num2 + detasientos.MONTO_;
        }
        // Both totals are rounded to two decimals with Math.Round's default to-even rule before
        // they are compared. For example, debits of 100.004 and credits of 99.996 both become
        // 100.00 and pass.
        Decimal num5 = Math.Round(num1, 2);
        Decimal num6 = Math.Round(num2, 2);
        if (num5 != num6)
          throw new Exception("No se pudo registrar el detalle del traspaso por estar desequilibrado");
        if (!this.NoAtomico)
          this.Environment.DB.FinTransaccion();
        return NUMERO_;
      }
      catch (Exception ex)
      {
        if (!this.NoAtomico)
          this.Environment.DB.RollbackTransaccion();
        // Every failure is wrapped with the same message and the original exception as
        // InnerException. Callers that need the specific reason must read InnerException.
        throw new Exception("No se pudo generar el Saldo Inicial de la Caja. ", ex);
      }
    }

    /// <summary>
    /// Posts the mirror entry that brings a previous turn's balances into register nroCaja and
    /// returns the entry number. When espresup is true it uses the turn's X2 balance fields and
    /// marks the header as PRESUP. AbrirTurnoCaja calls it once for each kind of balance.
    /// </summary>
    public int GrabarIngresoDeCambio(MOVCAJAS turnoOrigen, int nroCaja, bool espresup = false)
    {
      Decimal num1 = new Decimal();
      Decimal num2 = new Decimal();
      try
      {
        if (!this.NoAtomico)
          this.Environment.DB.InicioTransaccion();
        // Uses the same DEPOSI/MEMO1 account as GrabarEgresoDeCambio, here as the source account
        // whose code and description are written onto every movement row.
        if (!this.Environment.SetearParametro("DEPOSI") || string.IsNullOrEmpty(this.Environment.Parametro.MEMO1_))
          throw new Exception("No hay configurada una cuenta de caja para imputar el traspaso");
        PLANCUENTAS planCuentas = new PLANCUENTAS(this.Environment) { CUENTA_ = this.Environment.Parametro.MEMO1_ };
        if (!planCuentas.Validar())
          throw new Exception("No se pudo validar la cuenta del plan de cuentas indicada");
        int num3 = this.Environment.DB.Gen_ID("GENASIEN", 1);
        ASIENTOS asientos1 = new ASIENTOS(this.Environment)
        {
          NUMERO_ = num3,
          FECHA_ = this.Environment.FechaServer(),
          CONCEP_ = "Ingreso de Cambio",
          TIPO_ = (short) 1,
          OCULTA_ = false,
          DEPOSI_ = this.Environment.Usuario.DEPOSI_,
          ASIDEP_ = this.Environment.Usuario.DEPOSI_,
          ASINUM_ = num3,
          RESPON_ = this.Environment.Usuario.NUMERO_,
          UNINEG_ = (short) 1,
          FECING_ = this.Environment.FechaServer(),
          HORA_ = this.Environment.HoraServer(),
          PRESUP_ = espresup,
          SUBTIP_ = (short) 0
        };
        if (!asientos1.Agregar())
          throw new Exception("No se puede crear el asiento de ingreso para la moneda seleccionada");
        int NUMERO_ = asientos1.NUMERO_;
        // The entry is linked to this.MovCajas, not to turnoOrigen. Callers must set MovCajas to
        // the receiving turn first, as AbrirTurnoCaja does by assigning the newly added turn
        // before calling this method.
        if (!new ASIXCAJA(this.Environment)
        {
          ASIENT_ = num3,
          NROMOV_ = this.MovCajas.NROMOV_
        }.Agregar())
          throw new Exception("No se puede asociar el asiento a la caja de origen");
        // Takes the accounts of register nroCaja with no account filter. The movement query passes
        // !espresup and espresup as its two flags, so exactly one of them is true.
        DataTable dataTable1 = this.ConsultarCtasCajaParaTraspaso(nroCaja, "");
        DataTable dataTable2 = this.ConsultarMovEfectivoPorTurno(turnoOrigen.NROMOV_, !espresup, espresup);
        foreach (DataRow row1 in (InternalDataCollectionBase) dataTable2.Rows)
        {
          // Overwrites each movement row's account and description with the configured source
          // account, so the lines built from dataTable2 post against it.
          row1["CUENTA"] = (object) planCuentas.CUENTA_;
          row1["DESCRI"] = (object) planCuentas.DESCRI_;
          DataRow row2 = row1;
          Decimal num4;
          // Same currency rule as the egress: code 1, code 2, and all other codes pooled together,
          // choosing the X2 field when espresup is set.
          switch (Comunes.FuncionesComunes.NNInt32(row1["CODMDA"]))
          {
            case 1:
              num4 = espresup ? turnoOrigen.CMONE1X2_ : turnoOrigen.CMONE1_;
              break;
            case 2:
              num4 = espresup ? turnoOrigen.CMONE2X2_ : turnoOrigen.CMONE2_;
              break;
            default:
              num4 = espresup ? turnoOrigen.COTRASX2_ : turnoOrigen.COTRAS_;
              break;
          }
          row2["IMPORTE"] = (object) num4;
          foreach (DataRow row3 in (InternalDataCollectionBase) dataTable1.Rows)
          {
            if (Comunes.FuncionesComunes.NNInt32(row3["CODMDA"]) == Comunes.FuncionesComunes.NNInt32(row1["CODMDA"]))
              row3["IMPORTE"] = row1["IMPORTE"];
          }
        }
        DataTable dataTable3 = this.CrearDetAsiTraspaso(dataTable1, dataTable2, (DataTable) null, (DataTable) null);
        DETASIENTOS detasientos = new DETASIENTOS(this.Environment)
        {
          NUMERO_ = num3,
          REGLON_ = (short) 0
        };
        foreach (DataRow row1 in (InternalDataCollectionBase) dataTable3.Rows)
        {
          detasientos.REGLON_ = Comunes.FuncionesComunes.NNInt16(checked (detasientos.REGLON_ + 1));
          detasientos.CUENTA_ = row1["CUENTA"].ToString();
          detasientos.CENCOS_ = Comunes.FuncionesComunes.NNInt16(row1["CENCOS"]);
          if (Comunes.FuncionesComunes.NNDecimal(row1["EGRESO"]) != Decimal.Zero)
          {
            detasientos.MONTO_ = Math.Abs(Comunes.FuncionesComunes.NNDecimal(row1["EGRESO"]));
            detasientos.TIPO_ = FuncionesComunes.IIf(Comunes.FuncionesComunes.NNDecimal(row1["EGRESO"]) > Decimal.Zero, (object) Entorno.DebeHaber[0], (object) Entorno.DebeHaber[1]).ToString();
          }
          else
          {
            detasientos.MONTO_ = Math.Abs(Comunes.FuncionesComunes.NNDecimal(row1["INGRESO"]));
            detasientos.TIPO_ = FuncionesComunes.IIf(Comunes.FuncionesComunes.NNDecimal(row1["INGRESO"]) > Decimal.Zero, (object) Entorno.DebeHaber[1], (object) Entorno.DebeHaber[0]).ToString();
          }
          detasientos.OBSERV_ = row1["DESCRI"].ToString();
          if (Comunes.FuncionesComunes.NNInt32(row1["CONTRA"]) == 1)
          {
            if (Comunes.FuncionesComunes.NNInt32(row1["CODMDA"]) != 1)
              detasientos.TASA_ = this.ObtenerTasa(Comunes.FuncionesComunes.NNInt32(row1["CODMDA"]), 1, new DateTime());
            else
              detasientos.TASA_ = Decimal.One;
          }
          if (!detasientos.Agregar())
            throw new Exception("No se puede crear el detalle del traspaso");
          if (detasientos.TIPO_ == Entorno.DebeHaber[0])
            num1 = num1 + detasientos.MONTO_;
          else
            num2 = num2 + detasientos.MONTO_;
        }
        Decimal num5 = Math.Round(num1, 2);
        Decimal num6 = Math.Round(num2, 2);
        if (num5 != num6)
          throw new Exception("No se pudo registrar el detalle del traspaso por estar desequilibrado");
        if (!this.NoAtomico)
          this.Environment.DB.FinTransaccion();
        return NUMERO_;
      }
      catch (Exception ex)
      {
        if (!this.NoAtomico)
          this.Environment.DB.RollbackTransaccion();
        throw new Exception("No se pudo generar el Saldo Inicial de la Caja. ", ex);
      }
    }

    /// <summary>
    /// Opens a new turn on register nroCaja for nroUsuario, or for the logged-in user when it is 0.
    /// It carries over any non-zero balances from the previous turn and returns the new turn's
    /// NROMOV_.
    /// </summary>
    public int AbrirTurnoCaja(int nroCaja, int nroUsuario = 0)
    {
      string errores = "";
      if (nroUsuario == 0)
        nroUsuario = this.Environment.Usuario.NUMERO_;
      try
      {
        this.Environment.DB.InicioTransaccion();
        // Replaces the shared MovCajas with the new turn. GrabarIngresoDeCambio depends on this
        // assignment to link its entries to the new turn. The opening date and time come from the
        // local clock, not from FechaServer.
        this.MovCajas = new MOVCAJAS(this.Environment)
        {
          NROCAJ_ = FuncionesComunes.NNInt16((object) nroCaja),
          USUARI_ = FuncionesComunes.NNInt16((object) nroUsuario),
          FECAPE_ = DateTime.Now,
          HORAPE_ = DateTime.Now.TimeOfDay
        };
        this.MovCajas.USUARI_ = FuncionesComunes.NNInt16((object) nroUsuario);
        // Agregar receives false and fills errores with the reason for a failure, and that reason
        // is appended to the exception message.
        if (!this.MovCajas.Agregar(false, ref errores))
          throw new Exception("No pudo abrirse la caja. " + errores);
        // The previous turn is looked up after the new one is added. The ordinary balances and the
        // X2 balances are checked separately, so a turn with both kinds produces two entries.
        MOVCAJAS turnoAnterior = this.ConsultarTurnoAnterior(nroCaja, 0);
        if (turnoAnterior != null && (turnoAnterior.CMONE1_ != Decimal.Zero || turnoAnterior.CMONE2_ != Decimal.Zero || turnoAnterior.COTRAS_ != Decimal.Zero))
          this.GrabarIngresoDeCambio(turnoAnterior, nroCaja, false);
        if (turnoAnterior != null && (turnoAnterior.CMONE1X2_ != Decimal.Zero || turnoAnterior.CMONE2X2_ != Decimal.Zero || turnoAnterior.COTRASX2_ != Decimal.Zero))
          this.GrabarIngresoDeCambio(turnoAnterior, nroCaja, true);
        // The log entry is written inside the transaction, so a failed carry-over rolls it back
        // together with the new turn.
        this.Environment.GrabarLog("APERTURA", "Turno abierto en caja " + nroCaja.ToString() + ". Usuario " + nroUsuario.ToString(), (int) this.MovCajas.NROCAJ_, "");
        this.Environment.DB.FinTransaccion();
        return this.MovCajas.NROMOV_;
      }
      catch (Exception ex)
      {
        this.Environment.DB.RollbackTransaccion();
        throw new Exception("No se pudo abrir el turno de caja", ex);
      }
    }

    /// <summary>
    /// Convenience overload that discards the error text from the detailed version.
    /// </summary>
    public bool CerrarTurnoCaja(int nroTurno)
    {
      string errores = "";
      return this.CerrarTurnoCaja(nroTurno, ref errores);
    }

    /// <summary>
    /// Closes a turn by stamping it with the server's close date and time. It starts and commits a
    /// transaction only when none is active, so it can run inside a caller's transaction.
    /// </summary>
    public bool CerrarTurnoCaja(int nroTurno, ref string errores)
    {
      errores = "";
      // The rollback in the catch runs whether or not this method started the transaction.
      bool flag1 = this.Environment.DB.HayTransaccionActiva();
      try
      {
        if (!flag1)
          this.Environment.DB.InicioTransaccion();
        this.MovCajas = new MOVCAJAS(this.Environment) { NROMOV_ = nroTurno };
        if (!this.MovCajas.Validar())
          throw new Exception("No se pudo validar el turno de caja");
        this.MovCajas.FECCIE_ = this.Environment.FechaServer();
        this.MovCajas.HORCIE_ = this.Environment.HoraServer();
        bool flag2 = this.MovCajas.Modificar("", ref errores);
        if (!flag2)
          throw new Exception("No se pudo actualizar el cierre del turno de caja. " + errores);
        this.Environment.GrabarLog("CIERRE", "Turno cerrado en caja " + this.MovCajas.NROCAJ_.ToString() + ". NrMov " + nroTurno.ToString() + ".", nroTurno, "");
        if (!flag1)
          this.Environment.DB.FinTransaccion();
        return flag2;
      }
      catch (Exception ex)
      {
        this.Environment.DB.RollbackTransaccion();
        throw ex;
      }
    }

    /// <summary>
    /// Reopens a turn by clearing its close date and time. If the update succeeds, it loads the
    /// turn's register to write its name in the log.
    /// </summary>
    public bool ReAbrirTurnoCaja(int nroTurno)
    {
      string strQuery = "UPDATE MOVCAJAS SET  FECCIE = NULL, HORCIE = NULL WHERE NROMOV =@NRMOVI";
      try
      {
        this.Environment.DB.InicioTransaccion();
        this.Environment.DB.ClearAllParameters();
        this.Environment.DB.AddParameter<int>("NRMOVI", nroTurno);
        bool flag = this.Environment.EjecutarQuery(strQuery);
        // A failed update is not treated as an error: the transaction is still committed and false
        // is returned, with no log entry.
        if (flag)
        {
          this.Cajas = new CAJAS(this.Environment)
          {
            NUMERO_ = FuncionesComunes.NNInt16((object) this.ObtenerNroCajaDeTurno(nroTurno))
          };
          this.Cajas.Validar();
          this.Environment.GrabarLog("APERTURA", "ReAbrir turno " + nroTurno.ToString() + " da caja " + this.Cajas.NOMBRE_ + ".", nroTurno, "");
        }
        this.Environment.DB.FinTransaccion();
        return flag;
      }
      catch (Exception ex)
      {
        this.Environment.DB.RollbackTransaccion();
        throw new Exception("No se pudo Re Abrir el turno seleccionado.", ex);
      }
    }

    /// <summary>
    /// Posts a transfer between registers from the caller's ready-made detail rows and returns the
    /// entry number, or 0 when dtDetTrasp is empty. It links the entry to the origin turn and to a
    /// destination turn, then records cheque and coupon movements for the lines that carry them.
    /// </summary>
    public int GrabarTraspaso(DataTable dtDetTrasp, int nroTurnoOrig, int nroCajaDest, bool presup, string observAsi = "", int nroTurnoDest = 0, int nroUsuario = 0)
    {
      bool flag1 = this.Environment.DB.HayTransaccionActiva();
      if (nroUsuario == 0)
        nroUsuario = this.Environment.Usuario.NUMERO_;
      // The empty-table check runs before any transaction or number is taken, so no entry number
      // is used up.
      if (dtDetTrasp.Rows.Count == 0)
        return 0;
      try
      {
        if (!flag1)
          this.Environment.DB.InicioTransaccion();
        // A generator result of zero or less is treated as failure before any row is written.
        int num1 = this.Environment.DB.Gen_ID("GENASIEN", 1);
        if (num1 <= 0)
          throw new Exception("No se puede generar el número de asiento para el detalle del traspaso");
        ASIENTOS asientos1 = new ASIENTOS(this.Environment)
        {
          NUMERO_ = num1,
          FECHA_ = this.Environment.FechaServer(),
          CONCEP_ = FuncionesComunes.NNString(FuncionesComunes.IIf(string.IsNullOrEmpty(observAsi), (object) "Traspaso de caja", (object) ("Traspaso de caja " + observAsi))),
          TIPO_ = (short) 1,
          OCULTA_ = false,
          DEPOSI_ = this.Environment.Usuario.DEPOSI_,
          ASIDEP_ = this.Environment.Usuario.DEPOSI_,
          ASINUM_ = num1,
          RESPON_ = FuncionesComunes.NNInt16((object) nroUsuario),
          UNINEG_ = (short) 1,
          FECING_ = this.Environment.FechaServer(),
          HORA_ = FuncionesComunes.Now().TimeOfDay,
          PRESUP_ = presup,
          SUBTIP_ = (short) 0
        };
        // Agregar's result is stored as 1 or 0 and then tested. asientos2 refers to the same
        // header and is read again at the end for GraboTran.
        int num2 = asientos1.Agregar() ? 1 : 0;
        ASIENTOS asientos2 = asientos1;
        if (num2 == 0)
          throw new Exception("No se puede crear el asiento para el detalle del traspaso");
        ASIXCAJA asixCaja = new ASIXCAJA(this.Environment)
        {
          ASIENT_ = num1,
          NROMOV_ = nroTurnoOrig
        };
        if (!asixCaja.Agregar())
          throw new Exception("No se puede asociar el asiento la caja de origen");
        MOVCAJAS movcajas1 = new MOVCAJAS(this.Environment);
        // With no explicit destination turn, the destination register must exist and its open turn
        // is looked up. The permission check is skipped only when the destination is the register
        // stored in the DEPOSI parameter's NUMER1_.
        if (nroTurnoDest == 0)
        {
          if (!new CAJAS(this.Environment)
          {
            NUMERO_ = FuncionesComunes.NNInt16((object) nroCajaDest)
          }.Validar())
            throw new Exception("No se pudo validar la caja seleccionada");
          bool flag2 = false;
          if (this.Environment.PH.Setear("DEPOSI"))
          {
            int num3 = FuncionesComunes.NNInt32((object) this.Environment.PH.NUMER1_);
            flag2 = nroCajaDest != num3;
          }
          movcajas1.NROMOV_ = this.ObtenerTurnoCajaAbierta(nroCajaDest, flag2);
        }
        else
          movcajas1.NROMOV_ = nroTurnoDest;
        if (!movcajas1.Validar())
          throw new Exception("No se puede validar el turno de destino indicado");
        // If the open turn found for the destination is the origin turn itself, a new turn is
        // opened on the destination register and used instead. AbrirTurnoCaja runs its own
        // transaction calls and replaces this.MovCajas.
        if (movcajas1.NROMOV_ == nroTurnoOrig)
          asixCaja.NROMOV_ = this.AbrirTurnoCaja(nroCajaDest, nroUsuario);
        else
          asixCaja.NROMOV_ = movcajas1.NROMOV_;
        // The ASIXCAJA object used for the origin link is reused with the destination turn, so its
        // NROMOV_ now holds the destination turn that the coupon code reads below.
        asixCaja.ASIENT_ = num1;
        if (!asixCaja.Agregar())
          throw new Exception("No se puede asociar el asiento la caja de destino");
        DETASIENTOS detasientos = new DETASIENTOS(this.Environment)
        {
          NUMERO_ = num1,
          REGLON_ = (short) 0
        };
        Decimal num4 = new Decimal();
        Decimal num5 = new Decimal();
        // Holds one row for each egress line that carries a cheque or coupon: its kind (PARAM1),
        // internal number, state and detail line number. These are written only after the entry
        // has balanced.
        DataTable dataTable = new DataTable();
        dataTable.Columns.Add("TIPO", Type.GetType("System.Int32"));
        dataTable.Columns.Add("NUMINT", Type.GetType("System.Int32"));
        dataTable.Columns.Add("ESTADO", Type.GetType("System.Int32"));
        dataTable.Columns.Add("REGLON", Type.GetType("System.Int32"));
        foreach (System.Data.DataRow row in (InternalDataCollectionBase) dtDetTrasp.Rows)
        {
          detasientos.REGLON_ = FuncionesComunes.NNInt16(checked (detasientos.REGLON_ + 1));
          detasientos.CUENTA_ = row["CUENTA"].ToString();
          detasientos.CENCOS_ = FuncionesComunes.NNInt16(row["CENCOS"]);
          if (FuncionesComunes.NNDecimal(row["EGRESO"]) != Decimal.Zero)
          {
            detasientos.MONTO_ = Math.Abs(FuncionesComunes.NNDecimal(row["EGRESO"]));
            detasientos.TIPO_ = FuncionesComunes.IIf(FuncionesComunes.NNDecimal(row["EGRESO"]) > Decimal.Zero, (object) Entorno.DebeHaber[0], (object) Entorno.DebeHaber[1]).ToString();
            // The selection uses DESTIPCHQ, but the stored kind comes from PARAM1, and the later
            // branches test that stored value. A row whose PARAM1 is neither 2 nor 3 is kept but
            // produces no movement.
            if (FuncionesComunes.NNInt32(row["DESTIPCHQ"]) == 2 || FuncionesComunes.NNInt32(row["DESTIPCHQ"]) == 3)
            {
              DataRow row1 = dataTable.NewRow();
              row1["TIPO"] = row["PARAM1"];
              row1["NUMINT"] = row["NUMINT"];
              row1["ESTADO"] = row["ESTADO"];
              row1["REGLON"] = (object) detasientos.REGLON_;
              dataTable.Rows.InsertAt(row1, dataTable.Rows.Count);
              dataTable.AcceptChanges();
            }
          }
          else
          {
            detasientos.MONTO_ = Math.Abs(FuncionesComunes.NNDecimal(row["INGRESO"]));
            detasientos.TIPO_ = FuncionesComunes.IIf(FuncionesComunes.NNDecimal(row["INGRESO"]) > Decimal.Zero, (object) Entorno.DebeHaber[1], (object) Entorno.DebeHaber[0]).ToString();
          }
          detasientos.OBSERV_ = row["DESCRI"].ToString();
          if (FuncionesComunes.NNInt32(row["CONTRA"]) == 1)
          {
            if (FuncionesComunes.NNInt32(row["CODMDA"]) != 1)
              detasientos.TASA_ = this.ObtenerTasa(FuncionesComunes.NNInt32(row["CODMDA"]), 1, new DateTime());
            else
              detasientos.TASA_ = Decimal.One;
          }
          if (!detasientos.Agregar())
            throw new Exception("No se puede crear el detalle del traspaso para la moneda seleccionada");
          if (detasientos.TIPO_ == Entorno.DebeHaber[0])
            num4 = num4 + detasientos.MONTO_;
          else
            num5 = num5 + detasientos.MONTO_;
        }
        // Same two-decimal balance rule as the change entries. The detail lines are already saved
        // at this point and depend on the rollback when the totals differ.
        Decimal num6 = Math.Round(num4, 2);
        Decimal num7 = Math.Round(num5, 2);
        if (num6 != num7)
          throw new Exception("No se pudo registrar el detalle del traspaso por estar desequilibrado");
        if (dataTable.Rows.Count > 0)
        {
          // MOVCHEQUES3 and MOVCUPONES objects are reused across rows, with every field they need
          // reassigned on each row.
          MOVCHEQUES3 movcheques3 = new MOVCHEQUES3(this.Environment);
          MOVCUPONES movcupones = new MOVCUPONES(this.Environment);
          foreach (System.Data.DataRow row in (InternalDataCollectionBase) dataTable.Rows)
          {
            if (FuncionesComunes.NNInt32(row["TIPO"]) == 2)
            {
              movcheques3.NUMINT_ = FuncionesComunes.NNInt32(row["NUMINT"]);
              movcheques3.FECHA_ = DateTime.Now;
              movcheques3.ASIENT_ = num1;
              movcheques3.REGLON_ = FuncionesComunes.NNInt16(row["REGLON"]);
              movcheques3.ESTADO_ = FuncionesComunes.NNInt16(row["ESTADO"]);
              // Cheques use nroTurnoDest when one was given, and otherwise the linked destination
              // turn. These differ only when nroTurnoDest equals the origin turn and a new turn
              // was opened.
              if (nroTurnoDest != 0)
                movcheques3.CAJA_ = nroTurnoDest;
              else
                movcheques3.CAJA_ = asixCaja.NROMOV_;
              if (!movcheques3.Agregar())
                throw new Exception("No se puede crear el movimiento del cheque para realizar el traspaso");
            }
            if (FuncionesComunes.NNInt32(row["TIPO"]) == 3)
            {
              movcupones.NUMINT_ = FuncionesComunes.NNInt32(row["NUMINT"]);
              movcupones.FECHA_ = DateTime.Now;
              movcupones.ASIENT_ = num1;
              movcupones.REGLON_ = FuncionesComunes.NNInt16(row["REGLON"]);
              movcupones.ESTADO_ = FuncionesComunes.NNInt16(row["ESTADO"]);
              // Coupons always use the linked destination turn, even when nroTurnoDest was given.
              movcupones.CAJA_ = asixCaja.NROMOV_;
              if (!movcupones.Agregar())
                throw new Exception("No se puede crear el movimiento del cupón para realizar el traspaso");
            }
          }
        }
        // Records the transfer under the TrasladoEfectivoCaja transaction type, keyed by the
        // header's deposit and number, with 1 for budget entries and 0 otherwise and the trimmed
        // concept.
        this.Environment.GraboTran(this.Environment.Tran_TrasladoEfectivoCaja, "ASIENTOS", asientos2.ASIDEP_, asientos2.NUMERO_, "", FuncionesComunes.NNInt32(FuncionesComunes.IIf(!asientos2.PRESUP_, (object) 0, (object) 1)), FuncionesComunes.Trim(asientos2.CONCEP_));
        if (!flag1)
          this.Environment.DB.FinTransaccion();
        return num1;
      }
      catch (Exception ex)
      {
        this.Environment.DB.RollbackTransaccion();
        throw new Exception("No pudo generarse el asiento de egreso.", ex);
      }
    }

    /// <summary>
    /// Returns the highest NROMOV among turns that have no close date, limited to register nroCaja
    /// when it is greater than 0. Unless disabled or the user is root, only registers where the
    /// user holds permission 2 in PERMCAJ are considered.
    /// </summary>
    public int ObtenerTurnoCajaAbierta(int nroCaja = 0, bool conControlPermiso = true)
    {
      // For example, nroCaja 3 for a non-root user builds "... WHERE (FECCIE IS NULL) AND NROCAJ =
      // @NROCAJ AND NROCAJ IN (SELECT CAJA ... PERMISO=2);", while nroCaja 0 drops the register
      // filter.
      string strQuery = "SELECT MAX(NROMOV) AS NROMOV FROM MOVCAJAS WHERE (FECCIE IS NULL) " + FuncionesComunes.IIf(nroCaja > 0, (object) "AND NROCAJ = @NROCAJ", (object) "").ToString();
      if (conControlPermiso && !this.Environment.Usuario.ESROOT_)
        strQuery += " AND NROCAJ IN (SELECT CAJA FROM PERMCAJ WHERE USUARIO=@NROUSUARI AND PERMISO=2)";
      strQuery += ";";
      this.Environment.DB.ClearAllParameters();
      // Both parameters are always added, even when the query text does not use one of them.
      this.Environment.DB.AddParameter<short>("NROUSUARI", this.Environment.Usuario.NUMERO_);
      this.Environment.DB.AddParameter<int>("NROCAJ", nroCaja);
      return this.Environment.DB.GetNumber(strQuery);
    }
  }
}
