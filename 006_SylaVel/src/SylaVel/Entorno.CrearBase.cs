/*
 * Builds a connection string from this environment's Server, Base, User, Pass and Port values and
 * passes it to DB.CrearBase.
 */
using System;
using UtilData.SQL;
using Comunes.LogComunes;
using System.Xml.Serialization;
using Dapper;
using BE_Queries;

namespace SylaVel
{
    public partial class Entorno : IDisposable
    {
        public void CrearBase()
        {
            // Reads the properties at call time, so set them before calling.
            string connectionString = DB.GetConnectionString(Server, Base, User, Pass, Port, Recursos.Texto(), false);
            DB.CrearBase(connectionString);

        }

    }


}
