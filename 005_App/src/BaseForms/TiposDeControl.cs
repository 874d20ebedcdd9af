namespace BaseForms
{
    /// <summary>
    /// Control con que un panel de filtros muestra cada dato; los de diseño (botón, etiqueta, grilla,
    /// espacios, subtítulo, imagen) no llevan valor.
    /// </summary>
    public enum TiposDeControl
    {
        eTextBox,
        eLabel,
        eSubTitulo,
        eLineaEnBlanco,
        eEspacioBlanco,
        eImagen,
        eBoton,
        eGrilla,
        eCheckBox,
        eRadioButton,
        eComboBox,
        eBuscador
    }
}
