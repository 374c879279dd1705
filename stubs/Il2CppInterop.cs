// Stand-in for Il2CppInterop and the game's IL2CPP base library (Il2CppSystem): managed objects with a native
// pointer, their class and its name, the type of a class, arrays, dictionaries and lists.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>
        /// Unlike Il2CppInterop, where the pointer is the native object's address, here it is a
        /// GCHandle on the managed object, allocated at first use and never freed.
        /// </summary>
        private IntPtr _pointer;
        // The object's pointer: a handle that IL2CPP.il2cpp_object_get_class turns back into the object.
        public IntPtr Pointer => _pointer != IntPtr.Zero ? _pointer : _pointer = GCHandle.ToIntPtr(GCHandle.Alloc(this));
        public T Cast<T>() where T : Il2CppObjectBase => (T)this;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> : IEnumerable<T>
    {
        private readonly T[] _items;
        public Il2CppReferenceArray(T[] items) => _items = items;
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new(typeof(T));
    }

    public static class IL2CPP
    {
        private static readonly Dictionary<Type, IntPtr> Classes = new();
        private static readonly Dictionary<IntPtr, IntPtr> Names = new();

        public static IntPtr il2cpp_object_get_class(IntPtr obj)
        {
            var type = GCHandle.FromIntPtr(obj).Target!.GetType();
            if (Classes.TryGetValue(type, out var klass)) return klass;
            klass = GCHandle.ToIntPtr(GCHandle.Alloc(type));
            Classes[type] = klass;
            Names[klass] = Marshal.StringToHGlobalAnsi(type.Name);
            return klass;
        }

        public static IntPtr il2cpp_class_get_name(IntPtr klass) => Names[klass];
    }
}

namespace Il2CppSystem
{
    public class Type : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
    {
        internal Type(System.Type managed) => Managed = managed;
        internal System.Type Managed { get; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue> { }
    public class List<T> : System.Collections.Generic.List<T> { }
}
