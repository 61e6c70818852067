using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace JalteRio.Utils
{
    public static class Reflection
    {
        // Byte offset inside the struct T of the field at path, names split by separator (e.g. "weapon.baseDamage").
        public static nint GetFieldOffsetNested<T>(string path, char separator) where T : struct
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            Type type = typeof(T);
            nint offset = 0;
            foreach (string name in path.Split(separator))
            {
                // NonPublic also finds private fields; a name that is not found gives null and
                // throws on the next line.
                FieldInfo field = type.GetField(name, flags);
                // Offsets add up through nested structs, e.g. a field at 4 inside a field at 4
                // gives 8.
                offset += Marshal.OffsetOf(type, field.Name);
                type = field.FieldType;
            }

            return offset;
        }
    }
}
