/*
 * Copies property values from one object to another by reflection, matching the properties by
 * name.
 */
using System.Collections.Generic;
using System.Linq;

namespace Rendario.Applications.WelterenMineral.BasicTypes
{
    public static class ObjectCopier
    {
        /// <summary>
        /// Builds a name lookup of the properties on dest's runtime type, public and non-public.
        /// For each readable source property that has a same-named settable destination property,
        /// it invokes the getter on src and the setter on dest, so private setters are used too.
        /// Properties with no getter, no match or no setter are skipped silently. The U : T
        /// constraint is only a compile-time check; both lookups use the runtime types.
        /// </summary>
        public static void CopyAllPropertiesTo<T, U>(this T src, U dest)where U: T
        {
           
            Dictionary<string, System.Reflection.PropertyInfo> dictDstProperties = 
                dest.GetType().GetProperties(System.Reflection.BindingFlags.Public | 
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic).ToDictionary(p => p.Name, p => p);

            foreach (System.Reflection.PropertyInfo pi in src.GetType().GetProperties(
                    System.Reflection.BindingFlags.Public | 
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.NonPublic).ToList())
            {
                System.Reflection.MethodInfo getter = pi.GetMethod;
                if (getter != null)
                {
                    System.Reflection.PropertyInfo dstProperty;
                    if (dictDstProperties.TryGetValue(pi.Name, out dstProperty))
                    {
                        System.Reflection.MethodInfo setter = dstProperty.SetMethod;
                        if (setter != null)
                        {
                            setter.Invoke(dest, new object[] { getter.Invoke(src, null) });
                       
                        }
                    }
                }
            }

        }
    }

    
   
}
