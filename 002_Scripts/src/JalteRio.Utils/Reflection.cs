using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace JalteRio.Utils
{
    public static class Reflection
    {
        /// <summary>Byte offset inside the blittable struct T of the field at path, names split by separator (e.g. "weapon.baseDamage").</summary>
        public static nint GetFieldOffsetNested<T>(string path, char separator) where T : struct
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;
            Type type = typeof(T);
            nint offset = 0;
            foreach (string name in path.Split(separator))
            {
                FieldInfo field = type.GetField(name, flags)
                    ?? throw new ArgumentException($"{type.Name} has no field '{name}' (path '{path}').", nameof(path));
                offset += Marshal.OffsetOf(type, field.Name);
                type = field.FieldType;
            }

            return offset;
        }
    }
}
