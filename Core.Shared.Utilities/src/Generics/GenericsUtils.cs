/*
 * Reflection helpers for scanning an assembly. GetAsyncVoidMethods walks the types from
 * GetLoadableTypes and keeps the methods that carry AsyncStateMachineAttribute, as async methods
 * do, and that return void. HasAttribute performs the attribute test.
 */
namespace Core.Shared.Utilities.Generics
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;

    public static class GenericsUtils
    {
        public static IEnumerable<MethodInfo> GetAsyncVoidMethods(this Assembly assembly)
        {
            // DeclaredOnly stops inherited methods from being reported again under each derived
            // type. Public, non-public, static and instance methods are all searched.
            return
                from type in assembly.GetLoadableTypes()
                from method in type.GetMethods(
                    BindingFlags.Static |
                    BindingFlags.Instance |
                    BindingFlags.Public |
                    BindingFlags.NonPublic |
                    BindingFlags.DeclaredOnly)
                where method.HasAttribute<AsyncStateMachineAttribute>()
                where method.ReturnType == typeof(void)
                select method;
        }

        public static IEnumerable<Type> GetLoadableTypes(this Assembly assembly)
        {
            if (assembly == null)
            {
                throw new ArgumentNullException(nameof(assembly));
            }

            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // When some types fail to load, the exception's Types array holds null in their
                // slots, so only the types that did load are returned.
                return from type in ex.Types
                       where type != null
                       select type;
            }
        }

        public static bool HasAttribute<TAttribute>(this MethodInfo method)
            where TAttribute : Attribute
        {
            // inherit is false, so only attributes declared on this method count, not attributes
            // on overridden base methods.
            return method.GetCustomAttributes(typeof(TAttribute), false).Any();
        }
    }
}
