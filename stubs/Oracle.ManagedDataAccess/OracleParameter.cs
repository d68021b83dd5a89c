// Stand-in for the Oracle client and server (ODP.NET) over SQLite, for running this project's SQL where
// no Oracle server exists. This file: OracleDbType, OracleParameter and OracleParameterCollection, with
// the signatures of ODP.NET (Oracle.ManagedDataAccess.Core 23.x) for the members this project uses.
// How values are bound is in OracleCommand.cs. Approximation: OracleDbType, Size and Direction are kept
// but only OracleDbType steers a conversion (numeric types turn numeric text into numbers, character
// types turn numbers into text); output parameters are not supported.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;

namespace Oracle.ManagedDataAccess.Client
{
    /// <summary>Oracle data types of a parameter (same names and values as ODP.NET).</summary>
    public enum OracleDbType
    {
        BFile = 101, Blob = 102, Byte = 103, Char = 104, Clob = 105, Date = 106, Decimal = 107, Double = 108, Long = 109,
        LongRaw = 110, Int16 = 111, Int32 = 112, Int64 = 113, IntervalDS = 114, IntervalYM = 115, NClob = 116, NChar = 117,
        NVarchar2 = 119, Raw = 120, RefCursor = 121, Single = 122, TimeStamp = 123, TimeStampLTZ = 124, TimeStampTZ = 125,
        Varchar2 = 126, XmlType = 127, BinaryDouble = 132, BinaryFloat = 133, Boolean = 134
    }

    public sealed class OracleParameter : DbParameter, ICloneable
    {
        string _name = "";
        object _value;
        OracleDbType _oracleDbType = OracleDbType.Varchar2;
        DbType _dbType = DbType.String;
        bool _typeSet;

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

        public OracleDbType OracleDbType
        {
            get => _oracleDbType;
            set { _oracleDbType = value; _typeSet = true; }
        }

        internal bool OracleDbTypeSet => _typeSet;

        public override DbType DbType
        {
            get => _dbType;
            set { _dbType = value; }
        }

        public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;
        public override bool IsNullable { get; set; }

        public override string ParameterName
        {
            get => _name;
            set => _name = value ?? "";
        }

        public override int Size { get; set; }
        public override string SourceColumn { get; set; } = "";
        public override bool SourceColumnNullMapping { get; set; }
        public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;

        public override object Value
        {
            get => _value;
            set => _value = value;
        }

        public override void ResetDbType()
        {
            _dbType = DbType.String;
            _oracleDbType = OracleDbType.Varchar2;
            _typeSet = false;
        }

        public object Clone()
        {
            var p = (OracleParameter)MemberwiseClone();
            return p;
        }

        public override string ToString() => ParameterName;
    }

    public sealed class OracleParameterCollection : DbParameterCollection
    {
        readonly List<OracleParameter> _items = new List<OracleParameter>();

        internal OracleParameterCollection() { }

        internal IReadOnlyList<OracleParameter> Items => _items;

        public OracleParameter Add(OracleParameter paramObj)
        {
            if (paramObj == null) throw new ArgumentNullException(nameof(paramObj));
            _items.Add(paramObj);
            return paramObj;
        }

        public OracleParameter Add(string name, object val) => Add(new OracleParameter(name, val));

        public OracleParameter Add(string name, OracleDbType dbType) => Add(new OracleParameter(name, dbType));

        public OracleParameter Add(string name, OracleDbType dbType, int size) => Add(new OracleParameter(name, dbType, size));

        public new OracleParameter this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public new OracleParameter this[string parameterName]
        {
            get
            {
                int i = IndexOf(parameterName);
                if (i < 0) throw new IndexOutOfRangeException("Parameter '" + parameterName + "' not found");
                return _items[i];
            }
            set
            {
                int i = IndexOf(parameterName);
                if (i < 0) throw new IndexOutOfRangeException("Parameter '" + parameterName + "' not found");
                _items[i] = value;
            }
        }

        public override int Count => _items.Count;
        public override object SyncRoot => ((ICollection)_items).SyncRoot;
        public override bool IsFixedSize => false;
        public override bool IsReadOnly => false;
        public override bool IsSynchronized => false;

        public override int Add(object value)
        {
            Add(Cast(value));
            return _items.Count - 1;
        }

        public override void AddRange(Array values)
        {
            if (values == null) throw new ArgumentNullException(nameof(values));
            foreach (var v in values) Add(Cast(v));
        }

        public override void Clear() => _items.Clear();
        public override bool Contains(object value) => value is OracleParameter p && _items.Contains(p);
        public override bool Contains(string value) => IndexOf(value) >= 0;
        public override void CopyTo(Array array, int index) => ((ICollection)_items).CopyTo(array, index);
        public override IEnumerator GetEnumerator() => _items.GetEnumerator();
        public override int IndexOf(object value) => value is OracleParameter p ? _items.IndexOf(p) : -1;

        public override int IndexOf(string parameterName)
        {
            string want = Bare(parameterName);
            return _items.FindIndex(p => string.Equals(Bare(p.ParameterName), want, StringComparison.OrdinalIgnoreCase));
        }

        public override void Insert(int index, object value) => _items.Insert(index, Cast(value));
        public override void Remove(object value) => _items.Remove(Cast(value));
        public override void RemoveAt(int index) => _items.RemoveAt(index);

        public override void RemoveAt(string parameterName)
        {
            int i = IndexOf(parameterName);
            if (i >= 0) _items.RemoveAt(i);
        }

        protected override DbParameter GetParameter(int index) => _items[index];
        protected override DbParameter GetParameter(string parameterName) => this[parameterName];
        protected override void SetParameter(int index, DbParameter value) => _items[index] = Cast(value);

        protected override void SetParameter(string parameterName, DbParameter value)
        {
            int i = IndexOf(parameterName);
            if (i < 0) throw new IndexOutOfRangeException("Parameter '" + parameterName + "' not found");
            _items[i] = Cast(value);
        }

        static OracleParameter Cast(object value) =>
            value as OracleParameter ?? throw new InvalidCastException("The parameter must be an OracleParameter");

        internal static string Bare(string name)
        {
            name = (name ?? "").Trim();
            if (name.StartsWith(":", StringComparison.Ordinal)) name = name.Substring(1);
            return name.Trim('"');
        }
    }
}
