/*
 * Wraps database values so that each can be empty and still carry its type. GDbTypeBase stores the
 * value, reports it as DBNull.Value when it is empty, and converts values read from the database
 * into the wrapper's type through Preved. GDbTypeConverter maps plain CLR values onto wrappers,
 * widening unsigned and floating-point types to a type that holds them. GDbTypeList passes every
 * added item through the converter, which is how the helpers build parameter lists from mixed
 * values. Text output uses the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;

namespace Telvovio.General
{
    /// <summary>Hodnota pro databázi: hodnota nebo null, DbValue je hodnota nebo DBNull.Value.</summary>
    public interface IGDbType
    {
        object DbValue { get; }
        string ToUnlString();
    }

    /// <summary>
    /// Společný základ hodnotových obalů. SQL vrstva plní výstupní obaly přes SetValue, které
    /// převede hodnotu z databáze na typ obalu.
    /// </summary>
    public abstract class GDbTypeBase : IGDbType
    {
        protected object _value;

        /// <summary>
        /// A wrapper created without a value, or set from NULL, binds as DBNull.Value.
        /// </summary>
        public object DbValue { get { return _value ?? DBNull.Value; } }

        public bool HasValue()
        {
            return _value != null;
        }

        internal void SetValue(object a_value)
        {
            // Null and DBNull both clear the value, so HasValue turns false. Anything else goes
            // through Preved, which throws when the value cannot be converted, for example a
            // non-numeric string passed to GInt32.
            _value = (a_value == null || a_value is DBNull) ? null : Preved(a_value);
        }

        protected abstract object Preved(object a_value);

        /// <summary>
        /// Returns an empty string when there is no value. Otherwise the invariant culture is used,
        /// so 1.5m gives "1.5" under any system locale.
        /// </summary>
        public virtual string ToUnlString()
        {
            return _value == null ? "" : Convert.ToString(_value, CultureInfo.InvariantCulture);
        }

        public override string ToString()
        {
            return ToUnlString();
        }
    }

    public class GString : GDbTypeBase
    {
        public GString() { }
        public GString(string a_value) { _value = a_value; }
        /// <summary>
        /// A null wrapper and an empty wrapper both convert to a null string.
        /// </summary>
        public static implicit operator string(GString a_value) { return (string)a_value?._value; }
        protected override object Preved(object a_value) { return Convert.ToString(a_value, CultureInfo.InvariantCulture); }
    }

    public class GInt16 : GDbTypeBase
    {
        public GInt16() { }
        /// <summary>
        /// checked makes values outside -32768..32767, such as 40000, throw OverflowException
        /// instead of wrapping around.
        /// </summary>
        public GInt16(int a_value) { _value = checked((short)a_value); }
        public static GInt16 Parse(object a_value) { GInt16 l_ret = new GInt16(); l_ret.SetValue(a_value); return l_ret; }
        protected override object Preved(object a_value) { return Convert.ToInt16(a_value, CultureInfo.InvariantCulture); }
    }

    public class GInt32 : GDbTypeBase
    {
        public GInt32() { }
        public GInt32(int? a_value) { _value = a_value; }
        public static GInt32 Parse(object a_value) { GInt32 l_ret = new GInt32(); l_ret.SetValue(a_value); return l_ret; }
        /// <summary>
        /// Unboxes the stored int, so the wrapper must hold a value.
        /// </summary>
        public static implicit operator int(GInt32 a_value) { return (int)a_value._value; }
        public static implicit operator GInt32(int a_value) { return new GInt32(a_value); }
        /// <summary>
        /// Example: 2 + 3 gives a new wrapper holding 5; neither operand is changed.
        /// </summary>
        public static GInt32 operator +(GInt32 a_a, GInt32 a_b) { return new GInt32((int)a_a + (int)a_b); }
        protected override object Preved(object a_value) { return Convert.ToInt32(a_value, CultureInfo.InvariantCulture); }
    }

    public class GInt64 : GDbTypeBase
    {
        public GInt64() { }
        public GInt64(long? a_value) { _value = a_value; }
        public static GInt64 Parse(object a_value) { GInt64 l_ret = new GInt64(); l_ret.SetValue(a_value); return l_ret; }
        protected override object Preved(object a_value) { return Convert.ToInt64(a_value, CultureInfo.InvariantCulture); }
    }

    public class GDecimal : GDbTypeBase
    {
        public GDecimal() { }
        public GDecimal(decimal? a_value) { _value = a_value; }
        public static GDecimal Parse(object a_value) { GDecimal l_ret = new GDecimal(); l_ret.SetValue(a_value); return l_ret; }
        protected override object Preved(object a_value) { return Convert.ToDecimal(a_value, CultureInfo.InvariantCulture); }
    }

    public class GBoolean : GDbTypeBase
    {
        public GBoolean() { }
        public GBoolean(bool? a_value) { _value = a_value; }
        public static GBoolean Parse(object a_value) { GBoolean l_ret = new GBoolean(); l_ret.SetValue(a_value); return l_ret; }
        protected override object Preved(object a_value) { return Convert.ToBoolean(a_value, CultureInfo.InvariantCulture); }
    }

    public class GDate : GDbTypeBase
    {
        /// <summary>
        /// Keeps only the date part on input and on conversion, so 14:30 on a given day becomes
        /// midnight of that day; the text form is yyyy-MM-dd.
        /// </summary>
        public GDate(DateTime a_value) { _value = a_value.Date; }
        protected override object Preved(object a_value) { return Convert.ToDateTime(a_value, CultureInfo.InvariantCulture).Date; }
        public override string ToUnlString() { return _value == null ? "" : ((DateTime)_value).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture); }
    }

    public class GDateTime : GDbTypeBase
    {
        public GDateTime() { }
        public GDateTime(DateTime? a_value) { _value = a_value; }
        public static GDateTime Null { get { return new GDateTime(); } }
        public static implicit operator DateTime(GDateTime a_value) { return (DateTime)a_value._value; }
        protected override object Preved(object a_value) { return Convert.ToDateTime(a_value, CultureInfo.InvariantCulture); }
        public override string ToUnlString() { return _value == null ? "" : ((DateTime)_value).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture); }
    }

    public class GBlob : GDbTypeBase
    {
        public GBlob() { }
        public GBlob(byte[] a_value) { _value = a_value; }
        /// <summary>
        /// Returns the stored array itself, or null for an empty wrapper.
        /// </summary>
        public static explicit operator byte[](GBlob a_value) { return (byte[])a_value._value; }
        protected override object Preved(object a_value) { return (byte[])a_value; }
        /// <summary>
        /// Blobs print as Base64; for example, bytes 1, 2, 3 give "AQID".
        /// </summary>
        public override string ToUnlString() { return _value == null ? "" : Convert.ToBase64String((byte[])_value); }
    }

    public class GTable : GDbTypeBase
    {
        public GTable(DataTable a_value) { _value = a_value; }
        protected override object Preved(object a_value) { return (DataTable)a_value; }
        /// <summary>
        /// A table prints as its TableName only, not its rows.
        /// </summary>
        public override string ToUnlString() { return _value == null ? "" : ((DataTable)_value).TableName; }
    }

    public static class GDbTypeConverter
    {
        /// <summary>
        /// Převede hodnotu CLR (nebo IGDbType, ponechaný jak je) na její obal; null a DBNull dávají
        /// prázdný GString. Neznámý typ vrací false, nebo s a_throw vyhodí GInvalidCastException.
        /// </summary>
        public static bool TryGetIGDbType(object a_value, out IGDbType a_result, bool a_throw)
        {
            // Order matters: null and DBNull are matched first, and existing wrappers pass through
            // as the same instance, so a wrapper placed in a list is not copied.
            switch (a_value)
            {
                case null:
                case DBNull _: a_result = new GString(); break;
                case IGDbType l_db: a_result = l_db; break;
                case string l_s: a_result = new GString(l_s); break;
                // Small and unsigned types go to a wider signed wrapper so every value fits:
                // ushort 65535 into GInt32, uint 4294967295 into GInt64, and ulong into GDecimal.
                case sbyte l_sb: a_result = new GInt16(l_sb); break;
                case byte l_by: a_result = new GInt16(l_by); break;
                case short l_i16: a_result = new GInt16(l_i16); break;
                case ushort l_u16: a_result = new GInt32(l_u16); break;
                case uint l_u32: a_result = new GInt64(l_u32); break;
                case ulong l_u64: a_result = new GDecimal(l_u64); break;
                // A TimeSpan is sent as its text; for example, 1 h 30 min gives "01:30:00".
                case TimeSpan l_ts: a_result = new GString(l_ts.ToString()); break;
                case int l_i32: a_result = new GInt32(l_i32); break;
                case long l_i64: a_result = new GInt64(l_i64); break;
                case decimal l_dec: a_result = new GDecimal(l_dec); break;
                // The explicit cast to decimal throws OverflowException for NaN, infinity, or
                // values beyond decimal's range such as 1e30.
                case double l_dbl: a_result = new GDecimal((decimal)l_dbl); break;
                case float l_flt: a_result = new GDecimal((decimal)l_flt); break;
                case bool l_b: a_result = new GBoolean(l_b); break;
                case DateTime l_dt: a_result = new GDateTime(l_dt); break;
                case byte[] l_blob: a_result = new GBlob(l_blob); break;
                case DataTable l_tab: a_result = new GTable(l_tab); break;
                // Only unmatched types reach this point, and a_value cannot be null here because
                // null is handled first.
                default:
                    a_result = null;
                    if (a_throw)
                    {
                        throw new GInvalidCastException(21370156, 21300223, a_value.GetType().ToString());
                    }
                    return false;
            }
            return true;
        }
    }

    public class GDbTypeList : List<IGDbType>
    {
        /// <summary>
        /// This Add is declared in the derived class, so C# overload resolution picks it for every
        /// collection-initializer element, IGDbType ones included. Each element is converted, and
        /// an unsupported type throws GInvalidCastException.
        /// </summary>
        public void Add(object a_item)
        {
            // With a_throw set to true, l_item is never null here, so the list holds only
            // wrappers; a null item becomes an empty GString, which binds as DBNull.
            GDbTypeConverter.TryGetIGDbType(a_item, out IGDbType l_item, true);
            base.Add(l_item);
        }
    }
}
