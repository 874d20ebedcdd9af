// Stand-in for BE_Ws_Afip.WSAFIPFE.CertificadosX509Lib (certificate helper of the AFIP/ARCA WSAA sign-in client): loads the PKCS#12 certificate the caller hands it; nothing is sent anywhere.
using System.Security.Cryptography.X509Certificates;

namespace BE_Ws_Afip.WSAFIPFE;

public static class CertificadosX509Lib
{
    /// <summary>El certificado (con su clave) contenido en los bytes PFX, abierto con la contraseña dada.</summary>
    public static X509Certificate2 ObtieneCertificado(byte[] pfx, string clave) =>
        X509CertificateLoader.LoadPkcs12(pfx, string.IsNullOrEmpty(clave) ? null : clave, X509KeyStorageFlags.Exportable);
}
