using System;
using System.Reflection;

namespace Garbedor.Infra.Shared
{
    /// <summary>
    /// ReflectionLib
    /// </summary>
    public class ReflectionLib
    {
        /// <summary>
        /// Invokes a method.
        /// </summary>
        /// <param name="obj"></param>
        /// <param name="methodName"></param>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public static object InvokeMethod(object obj, string methodName, object[] parameters = null)
        {
            // The lookup is by name only. A missing method gives a null MethodInfo, so the Invoke
            // call throws NullReferenceException.
            return GetMethodInfo(obj.GetType(), methodName).Invoke(obj, parameters);
        }

        /// <summary>
        /// Gets the method info.
        /// </summary>
        /// <param name="type"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static MethodInfo GetMethodInfo(Type type, string name)
        {
            try
            {
                // Public methods only. Overloads sharing the name make this throw
                // AmbiguousMatchException.
                return type.GetMethod(name);
            }
            catch (Exception)
            {
                throw;
            }
        }

        /// <summary>
        /// Gets the property get method info.
        /// </summary>
        /// <param name="t"></param>
        /// <param name="name"></param>
        /// <returns></returns>
        public static MethodInfo GetPropertyGet(Type t, string name)
        {
            // Throws NullReferenceException when the property is missing or has no public getter.
            return t.GetProperty(name).GetGetMethod();
        }
    }
}
