using System;
using System.Reflection;

namespace SBGArsenal.Core
{
    /// <summary>
    /// Writes the game's get-only auto-properties, which have no setter to call.
    /// </summary>
    public static class Reflect
    {
        /// <summary>
        /// Sets the compiler's backing field of <paramref name="propertyName"/>, looking through the
        /// base types as well.
        /// </summary>
        public static void SetBackingField(object target, string propertyName, object value)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                var field = type.GetField($"<{propertyName}>k__BackingField",
                    BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (field == null) continue;
                field.SetValue(target, value);
                return;
            }
            throw new MissingFieldException(target.GetType().FullName, propertyName);
        }
    }
}
