using System;

namespace Comunes
{
    /// <summary>
    /// Textos ocultos de las tablas de faena (FAE_FACT_DET, FAE_FAENAS, FAE_FRACC, FAE_MEDIAS), que leen con el alias d:
    /// CI da el texto de cada valor de la enumeración de nombres de esas tablas.
    /// Se declara sin su texto: sus valores no forman parte del código, así que esas tablas no arman sus columnas
    /// hasta que se carguen.
    /// </summary>
    public static class clsGlobal
    {
        public static string CI(Enum nombre) => null;
    }
}
