// Stand-in for the .NET Framework class System.Runtime.InteropServices.RegistrationServices,
// compiled in where that class isn't available (Mono leaves it unimplemented). It writes the COM
// registration of an assembly's creatable types into Mono's registry, under ClassesRoot.
using System.Collections.Generic;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace System.Runtime.InteropServices
{
    internal class RegistrationServices
    {
        /// <summary>
        /// Returns false when the assembly has no type that COM could create.
        /// </summary>
        public bool RegisterAssembly(Assembly assembly, AssemblyRegistrationFlags flags)
        {
            List<Type> types = comTypes(assembly);
            foreach (Type type in types)
            {
                string clsid = "{" + classId(type) + "}";
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey("CLSID\\" + clsid))
                {
                    key.SetValue("", type.FullName);
                }
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey("CLSID\\" + clsid + "\\InprocServer32"))
                {
                    key.SetValue("", "mscoree.dll");
                    key.SetValue("Class", type.FullName);
                    key.SetValue("Assembly", assembly.FullName);
                    key.SetValue("RuntimeVersion", assembly.ImageRuntimeVersion);
                    if ((flags & AssemblyRegistrationFlags.SetCodeBase) != 0)
                        key.SetValue("CodeBase", assembly.CodeBase);
                    else
                        key.DeleteValue("CodeBase", false);
                }
                using (RegistryKey key = Registry.ClassesRoot.CreateSubKey(Marshal.GenerateProgIdForType(type) + "\\CLSID"))
                {
                    key.SetValue("", clsid);
                }
            }
            return types.Count > 0;
        }

        /// <summary>
        /// Deletes the keys RegisterAssembly writes; a key already gone is no error.
        /// </summary>
        public bool UnregisterAssembly(Assembly assembly)
        {
            List<Type> types = comTypes(assembly);
            foreach (Type type in types)
            {
                Registry.ClassesRoot.DeleteSubKeyTree("CLSID\\{" + classId(type) + "}", false);
                Registry.ClassesRoot.DeleteSubKeyTree(Marshal.GenerateProgIdForType(type), false);
            }
            return types.Count > 0;
        }

        /// <summary>
        /// Public, concrete, non-generic classes with a public parameterless constructor that are
        /// COM-visible: by their own ComVisibleAttribute, else the assembly's, else visible.
        /// </summary>
        private static List<Type> comTypes(Assembly assembly)
        {
            ComVisibleAttribute assemblyVisible = (ComVisibleAttribute)Attribute.GetCustomAttribute(assembly, typeof(ComVisibleAttribute));
            List<Type> types = new List<Type>();
            foreach (Type type in assembly.GetExportedTypes())
            {
                if (!type.IsClass || type.IsAbstract || type.IsGenericTypeDefinition || type.GetConstructor(Type.EmptyTypes) == null)
                    continue;
                ComVisibleAttribute visible = (ComVisibleAttribute)Attribute.GetCustomAttribute(type, typeof(ComVisibleAttribute), false) ?? assemblyVisible;
                if (visible == null || visible.Value)
                    types.Add(type);
            }
            return types;
        }

        /// <summary>
        /// The type's GuidAttribute, else a GUID derived stably from its assembly-qualified name.
        /// </summary>
        private static Guid classId(Type type)
        {
            GuidAttribute guid = (GuidAttribute)Attribute.GetCustomAttribute(type, typeof(GuidAttribute), false);
            if (guid != null)
                return new Guid(guid.Value);
            using (MD5 md5 = MD5.Create())
            {
                return new Guid(md5.ComputeHash(Encoding.UTF8.GetBytes(type.AssemblyQualifiedName)));
            }
        }
    }
}
