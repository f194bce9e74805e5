// Stand-in for the VectorDraw host's platform helpers (VectorDraw.Serialize, VectorDraw.WinMessages): file and
// module look-ups, dlopen/dlsym, the running platform, manifest resources.
// Written from what vdxFcnv calls; not the maker's code. See README.md and shared STANDINS.md section 1.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace VectorDraw.Serialize
{
    public static class Activator
    {
        static readonly Dictionary<string, Assembly> assemblies = new Dictionary<string, Assembly>();

        public static readonly Type[] EmptyTypes = new Type[0];

        [DllImport("libdl.so.2")]
        static extern IntPtr dlopen(string fileName, int flags);

        public static bool IsExtensionOf(string fileName, string extension)
        {
            return fileName != null && fileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase);
        }

        public static IFormatProvider GetNumberFormat()
        {
            return NumberFormatInfo.InvariantInfo;
        }

        /// <summary>dlopen of name.so found beside this assembly, in the application's base folder or in folder.</summary>
        public static IntPtr DynamicLoadModule(string name, string folder)
        {
            string[] folders = new string[] { Path.GetDirectoryName(new Uri(typeof(Activator).Assembly.CodeBase).LocalPath), AppDomain.CurrentDomain.BaseDirectory, folder };
            foreach (string dir in folders)
            {
                if (string.IsNullOrEmpty(dir))
                    continue;
                string path = Path.Combine(dir, name + ".so");
                if (File.Exists(path))
                    return dlopen(path, 2);
            }
            return IntPtr.Zero;
        }

        public static bool GetAssemply(string typeName, out Assembly assembly)
        {
            return assemblies.TryGetValue(typeName, out assembly);
        }

        public static void AddAssemply(string typeName, Assembly assembly)
        {
            assemblies[typeName] = assembly;
        }

        public static string FindFile(string fileName)
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, fileName.TrimStart('\\', '/'));
            return File.Exists(path) ? path : fileName;
        }
    }

    public static class vdResourceManager
    {
        /// <summary>The bytes of manifest resource ns.name in type's assembly, null when absent.</summary>
        public static byte[] GetResourceBytes(Type type, string name, string ns, string culture, bool throwOnError)
        {
            using (Stream stream = type.Assembly.GetManifestResourceStream(ns + "." + name))
            {
                if (stream == null)
                    return null;
                MemoryStream bytes = new MemoryStream();
                stream.CopyTo(bytes);
                return bytes.ToArray();
            }
        }
    }
}

namespace VectorDraw.WinMessages
{
    public static class Kernel32
    {
        [DllImport("libdl.so.2")]
        static extern IntPtr dlsym(IntPtr module, string name);

        public static bool IsUnix
        {
            get { return Environment.OSVersion.Platform == PlatformID.Unix || Environment.OSVersion.Platform == PlatformID.MacOSX; }
        }

        public static bool IsMonoVM
        {
            get { return Type.GetType("Mono.Runtime") != null; }
        }

        public static IntPtr GetProcAddress(IntPtr module, string name)
        {
            return dlsym(module, name);
        }
    }

    public static class MessageManager
    {
        public enum OSType
        {
            Unknown,
            Unix,
            WinXP,
            Vista,
            Win7,
        }

        public static OSType GetOperatingSystem()
        {
            OperatingSystem os = Environment.OSVersion;
            if (os.Platform != PlatformID.Win32NT)
                return os.Platform == PlatformID.Unix || os.Platform == PlatformID.MacOSX ? OSType.Unix : OSType.Unknown;
            if (os.Version.Major < 6)
                return OSType.WinXP;
            return (os.Version.Major == 6 && os.Version.Minor == 0) ? OSType.Vista : OSType.Win7;
        }
    }
}
