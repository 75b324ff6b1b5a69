/*
 * Tells whether a TypeCode is an integral, floating-point or decimal code.
 */
using System;

namespace Carbon.Templating.Helpers
{
    public static class ReflectionHelper
    {
        public static bool IsNumber(TypeCode code) => code >= TypeCode.SByte && code <= TypeCode.Decimal;
    }
}
