/*
 * Exposes one PARAMETROS object, bound to an Entorno, through read-only properties, and lets
 * callers pick a row by exact code or copy out rows by code prefix. Both lookups load Par.dt
 * through Consultar when it is null and then filter its DefaultView; Setear passes the first match
 * to SetProperty.
 */
using System;
using System.Data;
using Comunes;

namespace SylaVel
{
	public class ParametrosHelper : IParametrosHelper
	{
		private Entorno EN_;
		public Entorno EN
		{      
			get
			{
				return EN_;
			}
			set
			{
				// The first assignment creates Par and later ones only rebind it, so Par is never
				// null once EN has been set.
				EN_ = value;
				if (Par == null)
				{
					Par = new PARAMETROS(value);
				}
				else
				{
					Par.EN = value;
				}
			}
		}
		private PARAMETROS Par;

		public ParametrosHelper(Entorno e)
		{
			EN = e;
			if (Par == null)
			{
				Par = new PARAMETROS(e);
			}
		}

		#region Parámetros
		public bool BOOLE1_ { get=>Par.BOOLE1_; }

		public bool BOOLE2_ { get=>Par.BOOLE2_; }

		public string CODIGO_ { get=>Par.CODIGO_; }

		public string CONFIG_ { get=>Par.CONFIG_; }

		public string DESCRI_ { get=>Par.DESCRI_; }

		public Int16 EMPRES_ { get=>Par.EMPRES_; }

		public DateTime FECHA1_ { get=>Par.FECHA1_; }

		public DateTime FECHA2_ { get=>Par.FECHA2_; }

		public string MEMO1_ { get=>Par.MEMO1_; }

		public string MEMO2_ { get=>Par.MEMO2_; }

		public decimal NUMER1_ { get=>Par.NUMER1_; }

		public decimal NUMER2_ { get=>Par.NUMER2_; }

		public string TEXTO1_ { get=>Par.TEXTO1_; }

		public string TEXTO2_ { get => Par.TEXTO2_; }

		public void Reset()
		{
			try
			{
				 Par.Consultar();
			}
			catch (Exception ex)
			{

			}			
		}

		public bool Setear(string sCodigo)
		{

			if (Par.dt == null)
			{
				Par.Consultar();
			}
			// Quotes are doubled so the code stays a literal, e.g. O'Hara becomes 'O''Hara'.
			Par.dt.DefaultView.RowFilter = "CODIGO_ = '" + sCodigo?.Replace("'", "''") + "'";
			if (Par.dt.DefaultView.Count >= 1)
			{
				Par.SetProperty(Par.dt.DefaultView[0].Row);
				return true;
			}
			else
			{
				return false;
			}
		}

		public DataTable GetParms(string sPrefijo)
		{
			if (Par.dt == null)
			{
				Par.Consultar();
			}
			// The filter stays on DefaultView after this returns, and ToTable copies the rows that
			// match it.
			Par.dt.DefaultView.RowFilter = "CODIGO_ like '"+sPrefijo?.Replace("'", "''")+"%'";
			return Par.dt.DefaultView.ToTable();
		}

		#endregion

	}
}
