/*
 * Creates new ids as GUIDs formatted as 32 hex digits without hyphens.
 */
using System;

namespace VariantWeaver.Core
{
    public static class Id
    {
        public static string New() => Guid.NewGuid().ToString("N");
    }
}
