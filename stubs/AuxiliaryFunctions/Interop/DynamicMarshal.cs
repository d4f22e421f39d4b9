// Stand-in for the maker's AuxiliaryFunctions assembly: DynamicMarshal, marshalling a sequence of values and struct arrays to and from one native block.
using System;
using System.Runtime.InteropServices;

namespace AuxiliaryFunctions.Interop
{
    /// A template is a single value, an array of structs, or an object[] of those laid out one after another.
    public static class DynamicMarshal
    {
        public static IntPtr MarshalAlloc(object template)
        {
            int size = SizeOf(template);
            IntPtr pointer = Marshal.AllocHGlobal(size);
            Marshal.Copy(new byte[size], 0, pointer, size);
            return pointer;
        }

        public static void MarshalFree(IntPtr pointer)
        {
            Marshal.FreeHGlobal(pointer);
        }

        public static void MarshalToPointer(object value, IntPtr pointer)
        {
            Write(value, pointer);
        }

        /// Reads the block back into the template: single values are replaced, arrays are filled in place.
        public static void UnMarshalFromPointer(IntPtr pointer, ref object template)
        {
            template = ReadAt(template, ref pointer);
        }

        private static int SizeOf(object template)
        {
            object[] parts = template as object[];
            if (parts != null)
            {
                int size = 0;
                foreach (object part in parts)
                {
                    size += SizeOf(part);
                }
                return size;
            }

            Array array = template as Array;
            if (array != null)
            {
                return Marshal.SizeOf(array.GetType().GetElementType()) * array.Length;
            }

            return Marshal.SizeOf(template.GetType());
        }

        private static IntPtr Write(object value, IntPtr pointer)
        {
            object[] parts = value as object[];
            Array array = value as Array;
            if (parts != null)
            {
                foreach (object part in parts)
                {
                    pointer = Write(part, pointer);
                }
            }
            else if (array != null)
            {
                foreach (object element in array)
                {
                    pointer = Write(element, pointer);
                }
            }
            else
            {
                Marshal.StructureToPtr(value, pointer, false);
                pointer += Marshal.SizeOf(value.GetType());
            }
            return pointer;
        }

        private static object ReadAt(object template, ref IntPtr pointer)
        {
            object[] parts = template as object[];
            Array array = template as Array;
            if (parts != null)
            {
                for (int i = 0; i < parts.Length; i++)
                {
                    parts[i] = ReadAt(parts[i], ref pointer);
                }
                return parts;
            }

            if (array != null)
            {
                Type elementType = array.GetType().GetElementType();
                for (int i = 0; i < array.Length; i++)
                {
                    array.SetValue(Marshal.PtrToStructure(pointer, elementType), i);
                    pointer += Marshal.SizeOf(elementType);
                }
                return array;
            }

            Type type = template.GetType();
            object value = Marshal.PtrToStructure(pointer, type);
            pointer += Marshal.SizeOf(type);
            return value;
        }
    }
}
