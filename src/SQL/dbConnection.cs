namespace Imaging.SQL
{
    using System;
    using System.Data;
    using System.Text.RegularExpressions;
    using Imaging.Utility;
    using Npgsql;
    using NpgsqlTypes;

    /// <summary>
    /// Runs queries on the database that dolphin.ini's [Database] ConnectionString names.
    /// PostgreSQL stands in for the product's SQL Server: "EXEC proc @a, @b" runs as
    /// "SELECT * FROM proc(@a, @b)", and any other SQL runs as it is.
    /// </summary>
    public class dbConnection
    {
        private IniClass ini = new IniClass("dolphin.ini");

        /// <summary>
        /// Returns the rows of the query, or null when it fails.
        /// </summary>
        public DataTableReader OpenRecordset(string sql, dbQueryParameters parameters)
        {
            try
            {
                using (NpgsqlConnection conn = Open())
                using (NpgsqlCommand command = CreateCommand(conn, sql, parameters))
                using (NpgsqlDataReader reader = command.ExecuteReader())
                {
                    DataTable table = new DataTable();
                    table.Load(reader);
                    return table.CreateDataReader();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns the first column of the first row of the query.
        /// </summary>
        public object ExecuteScalar(string sql, dbQueryParameters parameters)
        {
            using (NpgsqlConnection conn = Open())
            using (NpgsqlCommand command = CreateCommand(conn, sql, parameters))
            {
                return command.ExecuteScalar();
            }
        }

        private NpgsqlConnection Open()
        {
            NpgsqlConnection conn = new NpgsqlConnection(ini.IniReadValue("Database", "ConnectionString", ""));
            conn.Open();
            return conn;
        }

        private NpgsqlCommand CreateCommand(NpgsqlConnection conn, string sql, dbQueryParameters parameters)
        {
            Match exec = Regex.Match(sql, @"^\s*EXEC\s+(\w+)\s*(.*?)\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
            if (exec.Success)
            {
                sql = "SELECT * FROM " + exec.Groups[1].Value + "(" + exec.Groups[2].Value + ")";
            }

            NpgsqlCommand command = new NpgsqlCommand(sql, conn);
            foreach (dbQueryParameters.Parameter parameter in parameters.Items)
            {
                NpgsqlParameter npgsqlParameter = command.Parameters.AddWithValue(parameter.Name, parameter.Value ?? DBNull.Value);
                switch (parameter.Type)
                {
                    case SqlDbType.UniqueIdentifier:
                        npgsqlParameter.NpgsqlDbType = NpgsqlDbType.Uuid;
                        break;
                    case SqlDbType.TinyInt:
                        // a bool goes as 1 or 0
                        npgsqlParameter.NpgsqlDbType = NpgsqlDbType.Smallint;
                        npgsqlParameter.Value = Convert.ToInt16(parameter.Value);
                        break;
                    case SqlDbType.VarChar:
                        npgsqlParameter.NpgsqlDbType = NpgsqlDbType.Varchar;
                        break;
                }
            }
            return command;
        }
    }
}
