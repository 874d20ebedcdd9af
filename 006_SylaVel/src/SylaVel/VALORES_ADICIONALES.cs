/*
 * Maps one record between typed properties and a single-row table of sixteen columns, keyed on the
 * integer d.NIN column. Nueva builds the columns, two length-limited strings and three decimals
 * among them, and sets the key. SetTable replaces the rows with one row built from the properties.
 * SetProperty reads a given row back, or the first stored row when passed null.
 */
using Comunes;
using d = SylaVel.Data;

namespace SylaVel
{
	public partial class VALORES_ADICIONALES : Tabla
	{
		#region Propiedades
		public int NUMINT_
		{ get; set; }
		
		public int PRIORI_
		{ get; set; }
		
		public int SUBRUB_
		{ get; set; }
		
		public int MODELO_
		{ get; set; }
		
		public string CODART_
		{ get; set; }
		
		public int LISPRE_
		{ get; set; }
		
		public int TIPPRO_
		{ get; set; }
		
		public int CLIENT_
		{ get; set; }
		
		public int CATEGO_
		{ get; set; }
		
		public int ZONA_
		{ get; set; }
		
		public int VENDED_
		{ get; set; }
		
		public string GENART_
		{ get; set; }
		
		public short INTEGR_
		{ get; set; }
		
		public decimal PORCEN_
		{ get; set; }
		
		public decimal VALCAN_
		{ get; set; }
		
		public decimal VALKIL_
		{ get; set; }

#endregion Propiedades

		/// <summary>
		/// Estructura VALORES_ADICIONALES
		/// </summary>
		public override void SetTable()
		{

			// Clearing first keeps the table at one row, so Rows[0] in SetProperty returns this
			// row and the key cannot collide.
			Rows.Clear();
			System.Data.DataRow l_row = NewRow();
			l_row[d.NIN] = NUMINT_;
			l_row[d.PRI] = PRIORI_;
			l_row[d.SUB] = SUBRUB_;
			l_row[d.MOD] = MODELO_;
			// Both string columns have MaxLength 20 in Nueva, matching the Left lengths here. A
			// longer value would be rejected on assignment.
			l_row[d.CDA] = FuncionesComunes.Left(this.CODART_, 20);
			l_row[d.LIS] = LISPRE_;
			l_row[d.TIP] = TIPPRO_;
			l_row[d.CLI] = CLIENT_;
			l_row[d.CAT] = CATEGO_;
			l_row[d.ZON] = ZONA_;
			l_row[d.VEN] = VENDED_;
			l_row[d.GEN] = FuncionesComunes.Left(this.GENART_, 20);
			// INTEGR_ is a short, unlike the int properties around it. The d.SHT column type in
			// Nueva and NNInt16 in SetProperty follow this choice.
			l_row[d.INT] = INTEGR_;
			l_row[d.POR] = PORCEN_;
			l_row[d.CAN] = VALCAN_;
			l_row[d.KIL] = VALKIL_;

			Rows.Add(l_row);
		}

		/// <summary>
		/// Asigna las propiedades en base a una fila
		/// </summary>
		/// <param name="r">Fila de origen</param>
		public override void SetProperty(System.Data.DataRow r)
		{
			// Exceptions are swallowed. Properties set before a failing read keep their new
			// values, and the rest stay as they were.
			try
			{
				// On an empty table Rows[0] throws, and the catch leaves all properties unchanged.
				if ( r == null)
				     r = Rows[0];

				this.NUMINT_ = r[d.NIN].NNInt32();
				this.PRIORI_ = r[d.PRI].NNInt32();
				this.SUBRUB_ = r[d.SUB].NNInt32();
				this.MODELO_ = r[d.MOD].NNInt32();
				this.CODART_ = r[d.CDA].NNString();
				this.LISPRE_ = r[d.LIS].NNInt32();
				this.TIPPRO_ = r[d.TIP].NNInt32();
				this.CLIENT_ = r[d.CLI].NNInt32();
				this.CATEGO_ = r[d.CAT].NNInt32();
				this.ZONA_ = r[d.ZON].NNInt32();
				this.VENDED_ = r[d.VEN].NNInt32();
				this.GENART_ = r[d.GEN].NNString();
				this.INTEGR_ = r[d.INT].NNInt16();
				this.PORCEN_ = r[d.POR].NNDecimal();
				this.VALCAN_ = r[d.CAN].NNDecimal();
				this.VALKIL_ = r[d.KIL].NNDecimal();
			}
			catch (System.Exception)
			{
			}
		}

		public VALORES_ADICIONALES(SylaVel.Entorno ENr) : base(ENr)
		{
			Nueva();
		}

		private void Nueva()
		{
			// Nombre de la tabla
				TableName = d.BOM6;

			// Campos
				var key = Columns.Add(d.NIN, System.Type.GetType(d.INT32));
				key.Caption = d.INTTIT;
				// Only the key and the d.GEN column reject nulls. Every other column keeps
				// AllowDBNull at true.
				key.AllowDBNull = false;

				var c2 = Columns.Add(d.PRI, System.Type.GetType(d.INT32));
				c2.Caption = d.PRITIT;

				var c3 =  Columns.Add(d.SUB, System.Type.GetType(d.INT32));
				c3.Caption = d.SUBTIT;

				var c4 =  Columns.Add(d.MOD, System.Type.GetType(d.INT32));
				c4.Caption = d.MODELOTIT;

				var c5 =  Columns.Add(d.CDA, System.Type.GetType(d.STR));
				c5.Caption = d.CODTIT;
				c5.MaxLength = 20;
				// CODART_ and GENART_ start at STR_DEFAULT. The int, short and decimal properties
				// start at 0.
				CODART_ = FuncionesComunes.STR_DEFAULT;

				var c6 =  Columns.Add(d.LIS, System.Type.GetType(d.INT32));
				c6.Caption = d.LISTIT;

				var c7 =  Columns.Add(d.TIP, System.Type.GetType(d.INT32));
				c7.Caption = d.TIPTIT;

				var c8 =  Columns.Add(d.CLI, System.Type.GetType(d.INT32));
				c8.Caption = d.CLITIT;

				var c9 =  Columns.Add(d.CAT, System.Type.GetType(d.INT32));
				c9.Caption = d.FCCTIT;

				var c10 =  Columns.Add(d.ZON, System.Type.GetType(d.INT32));
				c10.Caption = d.ZONTIT;

				var c11 =  Columns.Add(d.VEN, System.Type.GetType(d.INT32));
				c11.Caption = d.VENTIT;

				var c12 =  Columns.Add(d.GEN, System.Type.GetType(d.STR));
				c12.Caption = d.GENTIT;
				c12.MaxLength = 20;
				GENART_ = FuncionesComunes.STR_DEFAULT;
				c12.AllowDBNull = false;

				var c13 =  Columns.Add(d.INT, System.Type.GetType(d.SHT));
				c13.Caption = d.INTGRTIT;

				var c14 =  Columns.Add(d.POR, System.Type.GetType(d.DEC));
				c14.Caption = d.PORTIT;

				var c15 =  Columns.Add(d.CAN, System.Type.GetType(d.DEC));
				c15.Caption = d.CANTIT;

				var c16 =  Columns.Add(d.KIL, System.Type.GetType(d.DEC));
				c16.Caption = d.KILTIT;

				// A single-column key on d.NIN, so a second row with the same number throws a
				// ConstraintException.
				System.Data.DataColumn[] pk = new System.Data.DataColumn[1];
				pk[0] = Columns[d.NIN];
				PrimaryKey = pk;

			// relaciones
				Columns[d.GEN].ExtendedProperties.Add(d.ART, d.COD);
		}
	}
}
