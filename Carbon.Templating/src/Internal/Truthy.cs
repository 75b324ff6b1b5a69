/*
 * Decides whether a template value counts as true. Null, false, zero values of the listed numeric
 * types, empty strings, Undefined, empty collections and a zero Number are false; every other
 * value is true.
 */
using System;
using System.Collections;

namespace Carbon.Templating.Internal
{
    internal static class Truthy
    {
        public static bool Check(object instance)
        {
            if (instance == null) return false;

            Type type = instance.GetType();

            // The instance is known to be non-null here, so every enum value is true, including
            // one whose underlying value is 0.
            if (type.IsEnum)
            {
                return instance != null;
            }

            // Only the listed type codes are compared with zero. Short, byte, unsigned integers,
            // char and other primitives fall to the default branch and are true even when zero.
            switch (Type.GetTypeCode(type))
            {
                case TypeCode.Boolean: return (bool)instance;
                case TypeCode.Decimal: return (decimal)instance != 0m;
                case TypeCode.Double: return (double)instance != 0d;
                case TypeCode.Int32: return (int)instance != 0;
                case TypeCode.Int64: return (long)instance != 0L;
                case TypeCode.Single: return (float)instance != 0f;
                // Only the length counts, so the strings "false" and "0" are true.
                case TypeCode.String: return ((string)instance).Length > 0;
                default:

                    if (instance is Undefined) return false;

                    // Arrays, lists and dictionaries land here. An enumerable that is not an
                    // ICollection is true whatever it contains.
                    if (instance is ICollection ic)
                    {
                        return ic.Count > 0;
                    }

                    // Number is a struct that is not a primitive, so Type.GetTypeCode returns
                    // Object for it. That is why it is handled here rather than by the Decimal
                    // case.
                    if (instance is Number number)
                    {
                        return number.Value != 0;
                    }

                    return true;
            }
        }
    }
}
