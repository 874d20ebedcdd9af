namespace BaseForms
{
    /// <summary>Un número con su título, de los informes de datos y números.</summary>
    public class NumeroReporte
    {
        public string Titulo { get; set; }

        public decimal Valor { get; set; }
    }
}
