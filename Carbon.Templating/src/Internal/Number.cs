/*
 * Wraps a decimal so template arithmetic works on one numeric type, whatever CLR number a value
 * started as. Values come in through the constructors or through implicit conversions from double,
 * float, short, int and long. They combine with the arithmetic operators and leave through
 * implicit conversions or the IConvertible and IFormattable members, which mostly hand the decimal
 * to Convert or to decimal formatting. The parameterless ToString drops the fraction when the
 * value is whole.
 */
using System;

namespace Carbon.Templating.Internal
{
    public readonly struct Number : IFormattable, IConvertible
    {
        private readonly decimal value;

        /// <summary>
        /// An existing Number is unwrapped. Any other object goes through Convert.ToDecimal, so
        /// null gives 0, the string "2.5" gives 2.5 under a culture that uses '.', and a
        /// non-numeric string throws FormatException.
        /// </summary>
        public Number(object value)
        {
            this.value = value is Number n
                ? n.Value
                : Convert.ToDecimal(value);
        }

        public Number(decimal value)
        {
            this.value = value;
        }

        public decimal Value => value;

        /// <summary>
        /// Math.Round on a decimal rounds midpoints to even by default, so 2.5 gives 2 and 3.5
        /// gives 4. The cast to long throws OverflowException when the result is out of range.
        /// </summary>
        public long Round() => (long)Math.Round(value);

        /// <summary>
        /// Uses the same midpoint rule: a Number of 2.345 rounded to 2 digits gives 2.34.
        /// </summary>
        public Number Round(int digits) => new Number(Math.Round(value, digits));

        /// <summary>
        /// Convert also rounds midpoints to even, so 2.5 gives 2. A value outside the int or long
        /// range throws OverflowException.
        /// </summary>
        public int ToInt32() => Convert.ToInt32(value);

        public long ToInt64() => Convert.ToInt64(value);

        public static Number operator +(Number n1, Number n2) => new Number(n1.Value + n2.Value);

        public static Number operator -(Number n1, Number n2) => new Number(n1.Value - n2.Value);

        public static Number operator *(Number n1, Number n2) => new Number(n1.Value * n2.Value);

        /// <summary>
        /// Dividing by a zero Number throws DivideByZeroException, as decimal division does; the
        /// modulus operator below does the same.
        /// </summary>
        public static Number operator /(Number n1, Number n2) => new Number(n1.Value / n2.Value);

        public static Number operator %(Number n1, Number n2) => new Number(n1.value % n2.Value);

        public override string ToString()
        {
            // Decimal keeps trailing zeros in its scale, so 3.00M would otherwise print as "3.00".
            // A whole value is printed with the "0" format instead, giving "3", and -3M gives
            // "-3". A value such as 2.50M keeps its default text, "2.50".
            if (value % 1M == 0) // no decimals
            {
                return value.ToString("0");
            }
            return value.ToString();
        }

        public string ToString(string format)
        {
            // Formats with the current culture. The IFormattable version below does not pass its
            // provider on either.
            return value.ToString(format);
        }

        string IFormattable.ToString(string format, IFormatProvider formatProvider)
        {
            return value.ToString(format);
        }

        public static bool operator ==(Number x, Number y) => x.Value == y.Value;

        public static bool operator !=(Number x, Number y) => x.Value != y.Value;

        /// <summary>
        /// Any non-null object is converted with Convert.ToDecimal before comparing, so a Number of
        /// 5 equals a boxed int 5 or a boxed Number of 5.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj == null) return false;
            return Convert.ToDecimal(obj) == value;
        }

        public bool Equals(Number p) => p.Value == value;

        /// <summary>
        /// Decimal hashing gives 1.0M and 1.00M the same hash, which matches == treating them as
        /// equal.
        /// </summary>
        public override int GetHashCode() => value.GetHashCode();

        TypeCode IConvertible.GetTypeCode() => TypeCode.Decimal;

        /// <summary>
        /// Convert.ToBoolean on a decimal gives true for any nonzero value, including 0.1.
        /// </summary>
        bool IConvertible.ToBoolean(IFormatProvider provider)
        {
            return Convert.ToBoolean(value);
        }

        /// <summary>
        /// Conversions to char and DateTime, and ToType, always throw InvalidCastException.
        /// </summary>
        char IConvertible.ToChar(IFormatProvider provider) => throw new InvalidCastException();

        /// <summary>
        /// Each integer conversion goes through Convert. Convert rounds midpoints to even and
        /// throws OverflowException outside the target range, so 2.5 converts to the byte 2 and 300
        /// throws.
        /// </summary>
        sbyte IConvertible.ToSByte(IFormatProvider provider)
        {
            return Convert.ToSByte(value);
        }

        byte IConvertible.ToByte(IFormatProvider provider)
        {
            return Convert.ToByte(value);
        }

        short IConvertible.ToInt16(IFormatProvider provider)
        {
            return Convert.ToInt16(value);
        }

        ushort IConvertible.ToUInt16(IFormatProvider provider)
        {
            return Convert.ToUInt16(value);
        }

        int IConvertible.ToInt32(IFormatProvider provider)
        {
            return Convert.ToInt32(value);
        }

        uint IConvertible.ToUInt32(IFormatProvider provider)
        {
            return Convert.ToUInt32(value);
        }

        long IConvertible.ToInt64(IFormatProvider provider)
        {
            return Convert.ToInt64(value);
        }

        ulong IConvertible.ToUInt64(IFormatProvider provider)
        {
            return Convert.ToUInt64(value);
        }

        float IConvertible.ToSingle(IFormatProvider provider)
        {
            return Convert.ToSingle(value);
        }

        double IConvertible.ToDouble(IFormatProvider provider)
        {
            return Convert.ToDouble(value);
        }

        decimal IConvertible.ToDecimal(IFormatProvider provider)
        {
            return value;
        }

        DateTime IConvertible.ToDateTime(IFormatProvider provider) => throw new InvalidCastException();

        /// <summary>
        /// Unlike the public ToString, this keeps trailing zeros, so 3.00M gives "3.00".
        /// </summary>
        string IConvertible.ToString(IFormatProvider provider)
        {
            return value.ToString();
        }

        object IConvertible.ToType(Type conversionType, IFormatProvider provider) => throw new InvalidCastException();

        /// <summary>
        /// Although these conversions are implicit, they round and can throw. A Number of 2.5
        /// assigned to an int gives 2, and 70000 assigned to a short throws OverflowException.
        /// </summary>
        public static implicit operator byte(Number number) => Convert.ToByte(number.Value);

        public static implicit operator short(Number number) => Convert.ToInt16(number.Value);

        public static implicit operator int(Number number) => Convert.ToInt32(number.Value);

        public static implicit operator long(Number number) => Convert.ToInt64(number.Value);

        public static implicit operator ushort(Number number) => Convert.ToUInt16(number.Value);

        public static implicit operator uint(Number number) => Convert.ToUInt32(number.Value);

        public static implicit operator ulong(Number number) => Convert.ToUInt64(number.Value);

        public static implicit operator decimal(Number number) => Convert.ToDecimal(number.Value);

        /// <summary>
        /// Converting to double or float can lose digits the decimal holds exactly.
        /// </summary>
        public static implicit operator double(Number number) => Convert.ToDouble(number.Value);

        public static implicit operator float(Number number) => Convert.ToSingle(number.Value);

        /// <summary>
        /// Convert.ToDecimal keeps at most about 15 significant digits from a double and 7 from a
        /// float, so 0.1f becomes exactly 0.1M. NaN, infinity and values beyond the decimal range
        /// throw OverflowException.
        /// </summary>
        public static implicit operator Number(double data) => new Number(Convert.ToDecimal(data));

        public static implicit operator Number(float data) => new Number(Convert.ToDecimal(data));

        public static implicit operator Number(short data) => new Number(data);

        public static implicit operator Number(int data) => new Number((decimal)data);

        public static implicit operator Number(long data) => new Number((decimal)data);
    }
}
