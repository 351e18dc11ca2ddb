namespace Imaging.SQL
{
    using System.Collections.Generic;
    using System.Data;

    /// <summary>
    /// The named parameters of one query, each with the SQL Server type it is sent as.
    /// </summary>
    public class dbQueryParameters
    {
        internal class Parameter
        {
            public string Name;
            public SqlDbType Type;
            public object Value;
        }

        internal List<Parameter> Items = new List<Parameter>();

        public void Add(string name, SqlDbType type, object value)
        {
            Items.Add(new Parameter { Name = name, Type = type, Value = value });
        }
    }
}
