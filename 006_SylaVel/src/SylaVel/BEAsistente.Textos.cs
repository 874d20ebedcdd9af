namespace SylaVel
{
    /// <summary>
    /// Textos de BEAsistente que no forman parte del código: carpetas (LCONTA_SUP, LARA_SUP) y archivos
    /// (BASICA, X2, A_FECHA, ARTICULOS, CUENTAS) de los scripts de limpieza, el archivo temporal del
    /// backup, el valor de GBAK que pide copiar sin gbak (FUERA) y los mensajes de avance de la copia.
    /// Se declaran sin su texto, así que la limpieza no encuentra sus scripts hasta que se carguen.
    /// </summary>
    public partial class BEAsistente
    {
        private static readonly string A_FECHA;
        private static readonly string ARTICULOS;
        private static readonly string BACKUP_TEMP_FILE;
        private static readonly string BASICA;
        private static readonly string CLEANING_DB;
        private static readonly string COPY_FROM_DB;
        private static readonly string CUENTAS;
        private static readonly string FUERA;
        private static readonly string LARA_SUP;
        private static readonly string LCONTA_SUP;
        private static readonly string PASTE_ON_DB;
        private static readonly string RESTORE_CLEAN_TO_DB;
        private static readonly string X2;
    }
}
