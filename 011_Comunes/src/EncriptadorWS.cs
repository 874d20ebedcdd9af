using System;
using System.Security.Cryptography;
using System.Text;

namespace Comunes
{
    /// <summary>
    /// Cifra y descifra las claves que se guardan en la base (usuarios, cuentas, vendedores). El
    /// mismo texto da siempre la misma cadena, así que el valor guardado se puede comparar.
    /// </summary>
    public static class EncriptadorWS
    {
        private static readonly byte[] Llave = SHA256.HashData(Encoding.UTF8.GetBytes(nameof(EncriptadorWS)));
        private static readonly byte[] Vector = MD5.HashData(Llave);

        public static string EncriptarCadena(string cadena)
        {
            using Aes aes = Aes.Create();
            aes.Key = Llave;
            byte[] datos = Encoding.UTF8.GetBytes(cadena ?? string.Empty);
            return Convert.ToBase64String(aes.EncryptCbc(datos, Vector));
        }

        public static string DesEncriptarCadena(string cadena)
        {
            using Aes aes = Aes.Create();
            aes.Key = Llave;
            byte[] datos = Convert.FromBase64String(cadena ?? string.Empty);
            return Encoding.UTF8.GetString(aes.DecryptCbc(datos, Vector));
        }
    }
}
