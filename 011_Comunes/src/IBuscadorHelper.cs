using System;
using System.Collections.Generic;
using System.Data;

namespace Comunes
{
    /// <summary>
    /// Buscador de registros de una tabla: trae las filas que coinciden con un texto y guarda la elegida.
    /// </summary>
    public interface IBuscadorHelper
    {
        DataTable Dt { get; set; }
        DataRow Dr { get; set; }
        bool NoAbrirBuscadorVacio { get; set; }
        string UseCaseABM { get; }
        Int64 Ancho { get; }
        bool MuestraPK { get; }
        List<DataColumn> Campos { get; }
        string Seleccionado { get; }
        DataRow DataRowSelected { get; }
        Object PKSeleccionada { get; }
        DataTable RetrieveData(string tex);
        bool ValidaTexto(string tex);
        void Selecciona(DataRow r);
    }
}
