using System;
using Comunes;
using SylaVel.ModelObjects;

namespace BE_Servicios
{
	/// <summary>
	/// FTP de una tarea de importación: cada operación trabaja sobre DatosFTP.Url (las credenciales,
	/// si las hay, van en la URL) con los helpers FTP2 de FuncionesComunes. Los errores de descarga y
	/// subida vuelven en msg; un listado fallido vuelve vacío.
	/// </summary>
	public class FuncionesFTP
	{
		private readonly string tarea_;

		public FuncionesFTP(string tarea)
		{
			tarea_ = tarea;
		}

		public void DownloadFTP(string archivoLocal, DatosFTP datos)
		{
			string msg = "";
			DownloadFTP(archivoLocal, datos, ref msg);
		}

		public void DownloadFTP(string archivoLocal, DatosFTP datos, ref string msg)
		{
			try
			{
				FuncionesComunes.DownloadFTP2(datos.Url, archivoLocal);
			}
			catch (Exception ex)
			{
				msg = tarea_ + ": " + ex.Message;
			}
		}

		public void UploadFTP(string archivoLocal, DatosFTP datos)
		{
			bool subida = false;
			string msg = "";
			UploadFTP(archivoLocal, datos, "", "", ref subida, ref msg);
		}

		public void UploadFTP(string archivoLocal, DatosFTP datos, string usuario, string clave, ref bool subida, ref string msg)
		{
			FuncionesComunes.UploadFTP2(archivoLocal, datos.Url, usuario, clave, 0, "", "", true, ref subida);
			if (!subida)
				msg = tarea_ + ": no se pudo subir " + archivoLocal + " a " + datos.Url;
		}

		public string ListarFtp(DatosFTP datos, bool sinDetalles = false)
		{
			string host = "";
			return ListarFtp(datos, true, ref host, "", sinDetalles);
		}

		public string ListarFtp(DatosFTP datos, bool pasivo, ref string host, string usuario, bool sinDetalles)
		{
			host = Uri.TryCreate(datos.Url, UriKind.Absolute, out Uri uri) ? uri.Host : datos.Url;
			string listado = FuncionesComunes.ListarFtp2(datos.Url, usuario, "", pasivo, sinDetalles);
			return listado.StartsWith("ERROR: ") ? "" : listado.Replace("\n", "");
		}

		public void RenameFTP(string nombreNuevo, DatosFTP datos)
		{
			FuncionesComunes.RenameFTP2(datos.Url, nombreNuevo);
		}

		public void DeleteFTP(DatosFTP datos)
		{
			FuncionesComunes.DeleteFTP2(datos.Url);
		}

		public bool ExisteObjetoFTP(DatosFTP datos)
		{
			return FuncionesComunes.ExisteObjetoFTP2(datos.Url);
		}
	}
}
