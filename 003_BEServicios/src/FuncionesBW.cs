using System.IO;
using System.Security.Cryptography;
using System.Text;
using Comunes;
using SylaVel.ModelObjects;

namespace BE_Servicios
{
	/// <summary>
	/// Mail y descifrado de una tarea de importación. El mail sale por FuncionesComunes.SendMail sin
	/// parámetros de empresa (su cuenta de notificaciones); el archivo cifrado del proveedor se
	/// descifra con el esquema AES-CBC de EncriptadorWS, tomando la llave de la clave de la tarea
	/// (ConfigImport.TopSecret).
	/// </summary>
	public class FuncionesBW
	{
		private readonly string tarea_;

		public FuncionesBW(string tarea)
		{
			tarea_ = tarea;
		}

		public string EnviarMail(DatosMail datosMail)
		{
			return FuncionesComunes.SendMail(null, datosMail.Cuerpo, datosMail.Destinatario, sSubject: tarea_ + " - " + datosMail.Titulo);
		}

		public void DecryptXMLFile(string archivoCifrado, string archivoDestino, string clave)
		{
			byte[] llave = SHA256.HashData(Encoding.UTF8.GetBytes(clave ?? string.Empty));
			using Aes aes = Aes.Create();
			aes.Key = llave;
			File.WriteAllBytes(archivoDestino, aes.DecryptCbc(File.ReadAllBytes(archivoCifrado), MD5.HashData(llave)));
		}
	}
}
