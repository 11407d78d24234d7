/*
 * Reflection shortcuts for the public getter or setter of a named property. An unknown name makes
 * GetProperty return null, and the chained call then throws.
 */
using System;
using System.Reflection;

namespace Garbedor.Infra.Agent
{
    internal static class TypeExtensions
    {
        internal static MethodInfo GetPropertyGetMethod(this Type t, string name)
        {
            return t.GetProperty(name).GetGetMethod();
        }

        internal static MethodInfo GetSensorPropertySetMethod(this Type t, string name)
        {
            return t.GetProperty(name).GetSetMethod();
        }
    }
}
