/*
 * Turns a table class into SQL by reflection. The class's type name is the table name, and each
 * public instance DefCampo field is a column with the same name. A field whose Valor is not null
 * takes part in a statement, as a SET item or a WHERE equality, and null fields are left out.
 * Values travel as strings, are converted by SqlType only when bound as parameters, and come back
 * as strings when rows are read. One connection is opened when the first command needs it, is used
 * under a lock, and is closed only by TerminaConexion.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Npgsql;
using SaciReferences.ConfigurationServices;

namespace CFDStamp.Implement
{
    /// <summary>
    /// Acceso a una tabla de PostgreSQL descrita por una clase TblBase (campos DefCampo con el nombre de sus columnas).
    /// </summary>
    public class BDSession
    {
        /// <summary>
        /// Template row. Only its runtime type is used, for the table name and for creating result
        /// rows in ConsultaList.
        /// </summary>
        private readonly TblBase _table;
        private readonly NpgsqlConnection _connection;

        public BDSession(TblBase table, string applicationId)
        {
            _table = table;
            // The connection string is read from configuration under CFDStamp, AppSettings,
            // QueueConnectionString, and the connection is not opened here.
            _connection = new NpgsqlConnection(new ConfigurationClient().GetValue("CFDStamp", "AppSettings", "QueueConnectionString"));
        }

        /// <summary>
        /// Quoted in double quotes in the SQL, so PostgreSQL matches the class name
        /// case-sensitively.
        /// </summary>
        private string TableName { get { return _table.GetType().Name; } }

        /// <summary>
        /// Callers read Valor on every pair, so every DefCampo field of the row must already hold
        /// an object.
        /// </summary>
        private static IEnumerable<KeyValuePair<string, DefCampo>> Fields(TblBase row)
        {
            return row.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance)
                .Where(f => f.FieldType == typeof(DefCampo))
                .Select(f => new KeyValuePair<string, DefCampo>(f.Name, (DefCampo)f.GetValue(row)));
        }

        /// <summary>
        /// "int" and "datetime" text is parsed, and bad text throws FormatException. Any other
        /// SqlType is bound as the string itself. Callers pass only fields whose Valor is not null.
        /// </summary>
        private static object Value(DefCampo field)
        {
            switch (field.SqlType)
            {
                case "int": return int.Parse(field.Valor);
                case "datetime": return DateTime.Parse(field.Valor);
                default: return field.Valor;
            }
        }

        /// <summary>
        /// WHERE con los campos asignados de los filtros.
        /// </summary>
        private static string Where(NpgsqlCommand command, params TblBase[] filters)
        {
            List<string> conditions = new List<string>();
            foreach (KeyValuePair<string, DefCampo> field in filters.SelectMany(Fields).Where(f => f.Value.Valor != null))
            {
                // Numbering continues from the parameters already on the command, so names stay
                // unique. For example, two SET items give @s0 and @s1, and the first filter then
                // becomes @w2.
                string name = "@w" + command.Parameters.Count;
                conditions.Add("\"" + field.Key + "\" = " + name);
                command.Parameters.AddWithValue(name, Value(field.Value));
            }
            // With no assigned filter fields the clause is empty, and the statement applies to
            // every row of the table.
            return conditions.Count == 0 ? "" : " WHERE " + string.Join(" AND ", conditions);
        }

        private NpgsqlCommand Command()
        {
            // Opens on first use and again after TerminaConexion. Callers hold the lock on the
            // connection while doing this.
            if (_connection.State != System.Data.ConnectionState.Open)
                _connection.Open();
            return _connection.CreateCommand();
        }

        /// <summary>
        /// Actualiza los campos asignados de valuesRow en los registros que cumplen los campos asignados de filterRow.
        /// </summary>
        public int ActualizaRegistro(TblBase valuesRow, TblBase filterRow)
        {
            // The single shared connection serves one command at a time.
            lock (_connection)
                using (NpgsqlCommand command = Command())
                {
                    List<string> sets = new List<string>();
                    foreach (KeyValuePair<string, DefCampo> field in Fields(valuesRow).Where(f => f.Value.Valor != null))
                    {
                        string name = "@s" + command.Parameters.Count;
                        sets.Add("\"" + field.Key + "\" = " + name);
                        command.Parameters.AddWithValue(name, Value(field.Value));
                    }
                    // With nothing to set no statement is run and zero rows are reported, even
                    // though the connection may already have been opened.
                    if (sets.Count == 0)
                        return 0;
                    command.CommandText = "UPDATE \"" + TableName + "\" SET " + string.Join(", ", sets) + Where(command, filterRow);
                    // Returns the number of affected rows.
                    return command.ExecuteNonQuery();
                }
        }

        /// <summary>
        /// Registros que cumplen los campos asignados de los dos filtros.
        /// </summary>
        public List<TblBase> ConsultaList(TblBase pkFilter, TblBase filterRow)
        {
            List<TblBase> rows = new List<TblBase>();
            lock (_connection)
                using (NpgsqlCommand command = Command())
                {
                    // The assigned fields of both filters are joined with AND. The two filters are
                    // treated the same way.
                    command.CommandText = "SELECT * FROM \"" + TableName + "\"" + Where(command, pkFilter, filterRow);
                    using (NpgsqlDataReader reader = command.ExecuteReader())
                        while (reader.Read())
                        {
                            // Each result is a new instance of the template's type, so that type
                            // needs a public parameterless constructor that creates its DefCampo
                            // fields, which are then filled in place.
                            TblBase row = (TblBase)Activator.CreateInstance(_table.GetType());
                            foreach (KeyValuePair<string, DefCampo> field in Fields(row))
                            {
                                // Each DefCampo field name must match a selected column, or the
                                // reader throws.
                                object value = reader[field.Key];
                                // NULL becomes null and timestamps become round-trip "o" text such
                                // as 2017-03-01T10:00:00.0000000. Other values use ToString(). A
                                // row read here can later be passed as a filter, and Value parses
                                // that datetime text back.
                                field.Value.Valor = value == DBNull.Value ? null
                                    : value is DateTime ? ((DateTime)value).ToString("o") : value.ToString();
                            }
                            rows.Add(row);
                        }
                }
            return rows;
        }

        public void TerminaConexion()
        {
            // Command reopens the connection if the session is used again.
            _connection.Close();
        }
    }
}
