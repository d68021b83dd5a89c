// Stand-in for ODP.NET over SQLite (see OracleConnection.cs). This file: OracleDbType, OracleParameter and
// OracleParameterCollection, with the signatures of ODP.NET (Oracle.ManagedDataAccess.Core 23.x) for the
// members this project uses. How values are bound is in OracleCommand.cs. Approximation: OracleDbType,
// Size and Direction are kept, but only OracleDbType steers a conversion (Char and NChar bind numbers as
// text); an OracleDbType not set reads as 0; output parameters are not supported.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>The Oracle data types this project names (with ODP.NET's values).</summary>
    public enum OracleDbType
    {
        Char = 104, Int64 = 113, NChar = 117
    }

    public sealed class OracleParameter : DbParameter
    {
        public OracleParameter() { }

        public OracleParameter(string parameterName, object obj)
        {
            ParameterName = parameterName;
            Value = obj;
        }

        public OracleParameter(string parameterName, OracleDbType type)
        {
            ParameterName = parameterName;
            OracleDbType = type;
        }

        public OracleParameter(string parameterName, OracleDbType type, int size) : this(parameterName, type)
        {
            Size = size;
        }

        public OracleDbType OracleDbType { get; set; }

        public override DbType DbType { get; set; } = DbType.String;

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

        public override bool IsNullable { get; set; }

        public override string ParameterName { get; set; } = "";

        public override int Size { get; set; }

        public override string SourceColumn { get; set; } = "";

        public override bool SourceColumnNullMapping { get; set; }

        public override object Value { get; set; }

        public override void ResetDbType() => DbType = DbType.String;
    }

    public sealed class OracleParameterCollection : DbParameterCollection
    {
        internal OracleParameterCollection() { }

        internal List<OracleParameter> Items { get; } = new List<OracleParameter>();

        public OracleParameter Add(OracleParameter paramObj)
        {
            Items.Add(paramObj ?? throw new ArgumentNullException(nameof(paramObj)));
            return paramObj;
        }

        public OracleParameter Add(string name, object val) => Add(new OracleParameter(name, val));

        public override int Add(object value)
        {
            Add((OracleParameter)value);
            return Items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            foreach (object v in values) Add(v);
        }

        public override int Count => Items.Count;
        public override object SyncRoot => ((ICollection)Items).SyncRoot;
        public override void Clear() => Items.Clear();
        public override bool Contains(object value) => IndexOf(value) >= 0;
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)Items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => Items.GetEnumerator();
        public override int IndexOf(object value) => value is OracleParameter p ? Items.IndexOf(p) : -1;

        /// <summary>The first parameter of that name, with or without ':', case-insensitive.</summary>
        public override int IndexOf(string parameterName) =>
            Items.FindIndex(p => string.Equals(p.ParameterName.TrimStart(':'), parameterName.TrimStart(':'), StringComparison.OrdinalIgnoreCase));

        public override void Insert(int index, object value) => Items.Insert(index, (OracleParameter)value);
        public override void Remove(object value) => Items.Remove((OracleParameter)value);
        public override void RemoveAt(int index) => Items.RemoveAt(index);
        public override void RemoveAt(string parameterName) => Items.RemoveAt(IndexOf(parameterName));
        protected override DbParameter GetParameter(int index) => Items[index];
        protected override DbParameter GetParameter(string parameterName) => Items[IndexOf(parameterName)];
        protected override void SetParameter(int index, DbParameter value) => Items[index] = (OracleParameter)value;
        protected override void SetParameter(string parameterName, DbParameter value) => Items[IndexOf(parameterName)] = (OracleParameter)value;
    }
}
