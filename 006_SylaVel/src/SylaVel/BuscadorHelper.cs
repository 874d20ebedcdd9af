/*
 * Resolves text typed by a user into one row from a configured SQL query, or into a list of
 * candidate rows. ValidaTexto decides whether the text already names a row. It first checks the
 * current display text, then the cache, and only then calls RetrieveData. RetrieveData tries an
 * exact primary-key match and otherwise falls back to a word search across the visible columns. A
 * unique result becomes Dr, which Seleccionado and PKSeleccionada read from. SQLSelect, Campos_,
 * CampoPK and CampoAMostrar must be set before querying.
 */
using System;
using System.Collections.Generic;
using System.Data;

namespace SylaVel {
	public class BuscadorHelper : Comunes.IBuscadorHelper {
		public Entorno EN;
		public string SQLSelect;
		public string SQLWhereFijo;
		public string SQLOrden;
		public System.Collections.Generic.List<DataColumn> Campos_;
		public string CampoAMostrar;
		public string CampoPK;
		public bool MuestraPK_;
		public Int64 Ancho_;
		public string UseCaseABM_;

		/// <summary>
		/// Maps typed text to the row it resolved to. Nothing in this class ever removes an entry.
		/// </summary>
		private readonly Dictionary<String, DataRow> cache;

		public BuscadorHelper(Entorno e_) {
			this.EN = e_;
			cache = new Dictionary<String, DataRow>();
		}

		public DataTable Dt { get; set; }

		public DataRow Dr { get; set; }

		public bool NoAbrirBuscadorVacio { get; set; }

		public string UseCaseABM => this.UseCaseABM_!;
		public Int64 Ancho => this.Ancho_;
		public bool MuestraPK => this.MuestraPK_!;
		public List<DataColumn> Campos => this.Campos_!;

		/// <summary>
		/// Uses the NOMCOLUMNA extended property, whose key is matched case-insensitively, as the
		/// SQL expression when it is non-empty, and otherwise the column name.
		/// </summary>
		private string Nc(DataColumn c) {
			string NomColumna = "";
			foreach (string key in c.ExtendedProperties.Keys) {
				if (key.ToUpper() == "NOMCOLUMNA") {
					NomColumna = Comunes.FuncionesComunes.NNString(c.ExtendedProperties[key]);
					break;
				}
			}

			if (String.IsNullOrEmpty(NomColumna)) {
				return c.ColumnName;
			}

			return NomColumna;
		}

		public DataTable RetrieveData(string tex) {
			// Always adds a where clause, either the fixed condition or 1=1, so later conditions
			// can be joined with "and".
			string SQL = SQLSelect + " where " + (Comunes.FuncionesComunes.IIf(String.IsNullOrEmpty(SQLWhereFijo), "1=1", SQLWhereFijo!));
			string cWhereLocal = "";
			// Any asterisk clears the text, which leads to the unfiltered, ordered query.
			if (tex.Contains("*")) {
				tex = "";
			}

			if (!String.IsNullOrEmpty(tex)) {
				// A primary-key lookup is tried only for single-word text. A numeric key needs
				// numeric text, so "42" becomes key = 42, while a string key is compared in upper
				// case.
				if (!tex.Contains(" ")) {
					this.EN.DB.ClearAllParameters();
					foreach (var c in this.Campos_) {
						if (c.Namespace != "OCULTO" && c.ColumnName == this.CampoPK) {
							switch (c.DataType.ToString()) {
								case "System.Int32":
								case "System.Int64":
								case "System.Decimal":
									if (Comunes.FuncionesComunes.IsNumeric(tex.Trim())) {
										this.EN.DB.AddParameter<Double>("PARAM", Comunes.FuncionesComunes.Val(tex));
										cWhereLocal = Nc(c) + " = @PARAM";
									}

									break;
								case "System.String":
									this.EN.DB.AddParameter<string>("PARAM", tex.Trim().ToUpper());
									cWhereLocal = "UPPER(" + Nc(c) + ") = @PARAM";
									break;
							}

							break;
						}
					}
				}

				if (!String.IsNullOrEmpty(cWhereLocal)) {
					string cSQLx = SQL + " and " + cWhereLocal;
					this.Dt = this.EN.Query(cSQLx);
					// The key lookup counts only if it returns exactly one row. Otherwise the word
					// search runs and clears its parameters.
					if (this.Dt.Rows.Count != 1) {
						cWhereLocal = "";
					}
				}

				if (String.IsNullOrEmpty(cWhereLocal)) {
					this.EN.DB.ClearAllParameters();
					int i = 0;
					// Each space-separated word gets its own PARAM_i group of LIKE tests over the
					// visible columns. For "ana 12", both words must each appear in some column.
					while (!String.IsNullOrEmpty(tex)) {
						string item = Comunes.FuncionesComunes.ExtractValor(ref tex, " ");
						i = i + 1;
						this.EN.DB.AddParameter<string>("PARAM_" + i.ToString(), Comunes.FuncionesComunes.Ucase(item));
						cWhereLocal += "(";
						foreach (var c in this.Campos_) {
							if (c.Namespace != "OCULTO") {
								switch (c.DataType.ToString()) {
									case "System.Int32":
									case "System.Int64":
									case "System.Decimal":
										cWhereLocal = cWhereLocal + "UPPER(" + Nc(c) + ") like '%'||@PARAM_" + i.ToString() + "||'%' or ";
										break;
									case "System.String":
										cWhereLocal =
											cWhereLocal + "UPPER(" + Nc(c) + ") like '%'||@PARAM_" + i.ToString() + "||'%' or ";
										break;
								}
							}
						}

						// Removes the trailing "or " from the group, or uses 1=0 when no column
						// produced a condition.
						if (Comunes.FuncionesComunes.Len(cWhereLocal) > 3) {
							cWhereLocal = Comunes.FuncionesComunes.Left(cWhereLocal, Comunes.FuncionesComunes.Len(cWhereLocal) - 3);
							cWhereLocal += " ) and ";
						}
						else {
							cWhereLocal = "1=0";
						}
					}

					// SQL always contains "where" from the start, so this drops the final "and "
					// and joins the conditions with "and".
					if (SQL.ToLower().Contains("where")) {
						cWhereLocal = " and " +
								      Comunes.FuncionesComunes.Left(cWhereLocal, Comunes.FuncionesComunes.Len(cWhereLocal) - 4);
					}
					else {
						cWhereLocal = " where " +
								      Comunes.FuncionesComunes.Left(cWhereLocal, Comunes.FuncionesComunes.Len(cWhereLocal) - 4);
					}

					SQL = SQL + cWhereLocal + " order by " +
						  (Comunes.FuncionesComunes.IIf(String.IsNullOrEmpty(SQLOrden), "1", SQLOrden!));
					this.Dt = this.EN.Query(SQL);
				}
			}
			else {
				// Empty text returns every row allowed by the fixed condition, ordered by SQLOrden
				// or by the first column.
				SQL = SQL + " order by " + (Comunes.FuncionesComunes.IIf(String.IsNullOrEmpty(SQLOrden), "1", SQLOrden!));
				this.Dt = this.EN.Query(SQL);
			}

			return this.Dt;
		}

		public string Seleccionado {
			get {
				if (this.Dr == null) {
					return "";
				}
				else {
					// Builds display text such as "Juan [7]" when MuestraPK is set.
					string Rta = Comunes.FuncionesComunes.NNString(this.Dr[this.CampoAMostrar]);
					if (MuestraPK) {
						Rta = Rta + " [" + Comunes.FuncionesComunes.NNString(this.Dr[this.CampoPK]) + "]";
					}

					return Rta;
				}
			}
		}

		public DataRow DataRowSelected => this.Dr;

		public Object? PKSeleccionada {
			get {
				if (this.Dr == null) {
					return null;
				}

				return this.Dr[this.CampoPK];
			}
		}

		public bool ValidaTexto(string tex) {
			// Text equal to the current display keeps the selection without running a query.
			if (tex == this.Seleccionado && !String.IsNullOrEmpty(tex)) {
				return true;
			}

			if (cache.ContainsKey(tex)) {
				this.Dr = cache[tex];
				return true;
			}

			this.Dt = RetrieveData(tex);
			// Only a unique match selects a row. With zero or many rows, Dr is unchanged and Dt
			// holds the results.
			if (this.Dt.Rows.Count == 1) {
				this.Dr = this.Dt.Rows[0];
				cache.Add(tex, this.Dr);
				return true;
			}

			return false;
		}

		void Comunes.IBuscadorHelper.Selecciona(DataRow r) {
			Seleccionar(r!);
		}

		public void Seleccionar(DataRow r) {
			this.Dr = r;
		}
	}
}
