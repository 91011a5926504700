// Stand-in of the Java binding types: Java.Lang, Java.IO, Java.Interop.
namespace Java.Lang
{
    public class Object
    {
        public static implicit operator Object?(Object[]? value) => value is null ? null : new Array(value);
    }

    public sealed class Array(Object[] items) : Object
    {
        public Object[] Items => items;
        public override string ToString() => "[" + string.Join(", ", items.Select(i => i.ToString())) + "]";
    }

    public class SecurityException(string message) : System.Exception(message);
    public class IllegalArgumentException(string message) : System.Exception(message);
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string pathname) => AbsolutePath = Path.GetFullPath(pathname);
        public File(File? parent, string child) : this(Path.Combine(parent?.AbsolutePath ?? "/", child)) { }
        public string AbsolutePath { get; }
        /// <summary>
        /// Gives true even when the folder already existed, unlike Java's mkdirs, which then
        /// returns false.
        /// </summary>
        public bool Mkdirs() => Directory.CreateDirectory(AbsolutePath).Exists;
    }
}

namespace Java.Interop
{
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class ExportAttribute(string name) : Attribute
    {
        public string Name => name;
    }
}
