// Stand-in for the host's COM helpers. This machine has no COM: MarshalEx finds a running
// application among the loaded classes by their [ProgId], and the global Marshal below lets a
// plug-in release such a managed stand-in as it releases a COM object.
using System;
using System.Dynamic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Finkit.ManicTime.Common.Win32.COM
{
    public static class MarshalEx
    {
        private const int MkEUnavailable = unchecked((int)0x800401E3);

        /// <summary>The running application with this ProgId; COMException MK_E_UNAVAILABLE when none runs.</summary>
        public static object GetActiveObject(string progId)
        {
            var type = AppDomain.CurrentDomain.GetAssemblies()
                .SelectMany(LoadableTypes)
                .FirstOrDefault(t => t.GetCustomAttribute<ProgIdAttribute>()?.Value == progId);
            if (type == null)
                throw new COMException($"Operation unavailable: {progId} is not running.", MkEUnavailable);
            return Activator.CreateInstance(type);
        }

        /// <summary>Classes whose base lies in a framework that isn't here (WPF) are left out.</summary>
        private static Type[] LoadableTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException e)
            {
                return e.Types.Where(type => type != null).ToArray();
            }
        }
    }

    public static class ReflectionDynamicWrapperExtension
    {
        /// <summary>Late binding over reflection, as IDispatch gives for a COM object.</summary>
        public static dynamic AsDynamic(object target) => new ReflectionWrapper(target);

        private class ReflectionWrapper(object target) : DynamicObject
        {
            public override bool TryGetMember(GetMemberBinder binder, out object result)
            {
                result = target.GetType().InvokeMember(binder.Name,
                    BindingFlags.GetProperty | BindingFlags.Public | BindingFlags.Instance | BindingFlags.DoNotWrapExceptions,
                    null, target, null);
                return true;
            }
        }
    }
}

/// <summary>
/// Hands a real COM object to the runtime's Marshal; a managed stand-in holds no COM reference.
/// </summary>
public static class Marshal
{
    public static int ReleaseComObject(object o) =>
        System.Runtime.InteropServices.Marshal.IsComObject(o) ? System.Runtime.InteropServices.Marshal.ReleaseComObject(o) : 0;
}
