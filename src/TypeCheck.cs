/*
 * Tells whether a type is DateTime or DateTimeOffset, counting the nullable form of each as a
 * match.
 */
using System;

namespace Evrerel.ImportExport
{
    public static class TypeCheck
    {
        public static bool IsDateTime(Type type)
        {
            return type == typeof(DateTime) || type == typeof(DateTime?);
        }

        public static bool IsDateTimeOffset(Type type)
        {
            return type == typeof(DateTimeOffset) || type == typeof(DateTimeOffset?);
        }
    }
}
