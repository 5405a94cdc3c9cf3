/*
 * Copies public properties from one object to another by reflection, cloning nested objects and
 * collections by default. Each entry point gathers the source and target properties and a list of
 * names. CloneProperties checks each name and passes matches to CloneProperty, which recurses
 * through CloneClass, CloneArray, CloneList and CopyList. The optional copyProperty callback
 * receives the nesting level and property name; returning true keeps the source reference instead
 * of a clone. A ConditionalWeakTable passed down the recursion maps objects still being cloned to
 * their clones, so back-references resolve instead of looping.
 */
namespace Core.Shared.Utilities.Generics
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Linq;
    using System.Reflection;
    using System.Runtime.CompilerServices;

    public static class Mapper
    {
        /// <summary>
        /// Copies every source property. Names the target lacks are skipped, but a shared name with
        /// a different type throws ArgumentException. With copyProperty x =&gt; x.Item2 ==
        /// "Customer", a Customer property at any level keeps the source reference.
        /// </summary>
        public static TTarget CloneTo<TTarget>(this object source, Func<(int,string), bool> copyProperty = null)
            where TTarget : new()
        {
            var sourceProperties = source.GetPublicProperties();
            var sourcePropertyNames = (from x in sourceProperties select x.Name).ToList();

            var target = new TTarget();
            var targetProperties = ((object)target).GetPublicProperties();

            CloneProperties(0, source, sourceProperties, target, targetProperties, sourcePropertyNames, copyProperty);

            return target;
        }

        /// <summary>
        /// The included names are passed through unfiltered, so a name the source lacks or cannot
        /// read throws ArgumentException.
        /// </summary>
        public static TTarget CloneToIncluding<TTarget>(this object source, string[] includingProperties, Func<(int,string), bool> copyProperty = null)
            where TTarget : new()
        {
            var sourceProperties = source.GetPublicProperties();

            var target = new TTarget();
            var targetProperties = ((object) target).GetPublicProperties();

            CloneProperties(0, source, sourceProperties, target, targetProperties, includingProperties, copyProperty);

            return target;
        }

        /// <summary>
        /// Except also drops duplicate names, and excluded names that the source lacks are ignored.
        /// </summary>
        public static TTarget CloneToExcluding<TTarget>(this object source, string[] excludingProperties, Func<(int, string), bool> copyProperty = null)
            where TTarget : new()
        {
            var sourceProperties = source.GetPublicProperties();
            var sourcePropertyNames = (from x in sourceProperties select x.Name).Except(excludingProperties).ToList();

            var target = new TTarget();
            var targetProperties = ((object)target).GetPublicProperties();

            CloneProperties(0, source, sourceProperties, target, targetProperties, sourcePropertyNames, copyProperty);

            return target;
        }

        /// <summary>
        /// Writes into the existing target and returns it. Target properties missing on the source
        /// keep their values, and read-only list properties are refilled in place.
        /// </summary>
        public static TTarget UpdateWith<TTarget>(this TTarget target, object source, Func<(int, string), bool> copyProperty = null)
        {
            var sourceProperties = source.GetPublicProperties();
            var sourcePropertyNames = (from x in sourceProperties select x.Name).ToArray();

            var targetProperties = ((object) target).GetPublicProperties();

            CloneProperties(0, source, sourceProperties, target, targetProperties, sourcePropertyNames, copyProperty);

            return target;
        }

        public static TTarget UpdateWithIncluding<TTarget>(this TTarget target, object source, string[] includingProperties, Func<(int, string), bool> copyProperty = null)
        {
            var sourceProperties = source.GetPublicProperties();
            var targetProperties = ((object)target).GetPublicProperties();

            CloneProperties(0, source, sourceProperties, target, targetProperties, includingProperties, copyProperty);

            return target;
        }

        public static TTarget UpdateWithExcluding<TTarget>(this TTarget target, object source, string[] excludingProperties, Func<(int, string), bool> copyProperty = null)
        {
            var sourceProperties = source.GetPublicProperties();
            var sourcePropertyNames = (from x in sourceProperties select x.Name).Except(excludingProperties).ToList();
            var targetProperties = ((object)target).GetPublicProperties();
            
            CloneProperties(0, source, sourceProperties, target, targetProperties, sourcePropertyNames, copyProperty);

            return target;
        }

        /// <summary>
        /// Indexers are left out because GetValue without index arguments fails on them. GetType
        /// uses the runtime type, so the properties of a derived type are included.
        /// </summary>
        private static ICollection<PropertyInfo> GetPublicProperties(this object source)
        {
            return source.GetType().GetProperties().Where(x => x.GetIndexParameters().Length == 0).ToList();
        }

        private static void CloneProperties(int level, object source, 
            ICollection<PropertyInfo> sourceProperties, 
            object target, ICollection<PropertyInfo> targetProperties, 
            IEnumerable<string> propertyNames, Func<(int, string), bool> copyProperty,
            ConditionalWeakTable<object, object> clones = null)
        {
            if (copyProperty == null)
            {
                // The default never keeps references, so everything that can be cloned is cloned.
                copyProperty = args => false;
            }

            // Each source object is recorded with its clone (replacing a clone of another type)
            // while its members are cloned, so a member pointing back at it (a child's parent)
            // gets the clone instead of recursing.
            if (clones == null)
            {
                clones = new ConditionalWeakTable<object, object>();
            }

            // Remove comes first because ConditionalWeakTable.Add throws for a key that is already
            // present.
            clones.Remove(source);
            clones.Add(source, target);

            foreach (var propertyName in propertyNames)
            {
                // Name matching is ordinal and case-sensitive.
                var sourceProperty = sourceProperties.FirstOrDefault(x => x.Name == propertyName);

                if (sourceProperty == null)
                {
                    throw new ArgumentException("Source object does not have a public property with name " + propertyName);
                }

                if (!sourceProperty.CanRead)
                {
                    throw new ArgumentException("Source property does not have a public Get method with name " + propertyName);
                }

                var targetProperty = targetProperties.FirstOrDefault(x => x.Name == propertyName);

                if (targetProperty == null)
                {
                    // Target does not have this property so don't clone it
                    continue;
                }

                // ReSharper disable once PossibleNullReferenceException
                if (sourceProperty.PropertyType != targetProperty.PropertyType)
                {
                    // No conversion is tried, so int to long, or List<A> to List<B>, throws.
                    throw new ArgumentException("Source and Target property types are different");
                }

                CloneProperty(level, source, target, sourceProperty, targetProperty, copyProperty, clones);
            }

            // The entry is dropped once the members are done, so only objects on the current path
            // resolve to their clone. An object reached again through a sibling property gets a
            // separate clone.
            clones.Remove(source);
        }

        private static void CloneProperty(int level, object source, object target,
            PropertyInfo sourceProperty, PropertyInfo targetProperty, Func<(int, string), bool> copyProperty,
            ConditionalWeakTable<object, object> clones)
        {
            // ReSharper disable once PossibleNullReferenceException
            var value = sourceProperty.GetValue(source);

            // Unless a branch below replaces it, the source value is assigned as is; value types
            // arrive as a boxed copy.
            var cloneValue = value;

            if (value == null)
            {
                if (targetProperty.CanWrite)
                {
                    targetProperty.SetValue(target, cloneValue);
                }
                // A null value is written as null to a writable target without calling
                // copyProperty.
                return;
            }

            // Arrays are tested before IList because arrays implement IList and cannot be rebuilt
            // through CloneList's parameterless construction.
            if (sourceProperty.PropertyType.IsArray)
            {
                if (!copyProperty((level, sourceProperty.Name)))
                {
                    cloneValue = CloneArray(level, sourceProperty.PropertyType, value, copyProperty, clones);
                }
            }
            else if (sourceProperty.PropertyType == typeof(string))
            {
                // Strings are immutable, the value is assigned as it is
            }
            else if (value is IList)
            {
                // This path ignores copyProperty and leaves a null target list alone. The element
                // type is the declared type's first generic argument, so the declared type must be
                // generic.
                if (!targetProperty.CanWrite)
                {
                    // The property does not have a set method so just copy values
                    // This supports the use case where the Model has a property of type List<X> { get; } and we would
                    // like to update the collection
                    cloneValue = targetProperty.GetValue(target);
                    if (cloneValue != null)
                    {
                        CopyList(level, (IList)value, (IList) cloneValue, sourceProperty.PropertyType.GetGenericArguments()[0], copyProperty, clones);
                    }
                }
                else
                {
                    // Normal cloning as target property has a set method
                    if (!copyProperty((level, sourceProperty.Name)))
                    {
                        cloneValue = CloneList(level, sourceProperty.PropertyType, value, copyProperty, clones);
                    }
                }
            }
            else if (sourceProperty.PropertyType.IsClass && 
                sourceProperty.PropertyType != typeof(string) && 
                !copyProperty((level, sourceProperty.Name)))
            {
                // Skip clone operation if the source or target don't have a parameterless (implicit or explicit) constructor
                if (sourceProperty.PropertyType.GetConstructor(Type.EmptyTypes) != null)
                {
                    // The clone is built from the declared property type, not the runtime type, so
                    // a derived-class value is cloned as the declared class with only that class's
                    // properties. Without a public parameterless constructor, the reference is
                    // kept.
                    cloneValue = CloneClass(level, sourceProperty.PropertyType, value, copyProperty, clones);
                }
            }

            // Read-only properties outside the list path keep their current value.
            if (targetProperty.CanWrite)
            {
                targetProperty.SetValue(target, cloneValue);
            }
        }

        private static object CloneClass(int level, Type sourceType, object sourceValue, Func<(int, string), bool> copyProperty,
            ConditionalWeakTable<object, object> clones)
        {
            // An object whose members are being cloned (for example the parent a child points
            // back at) gives its clone, when it fits the declared type.
            if (clones.TryGetValue(sourceValue, out var clone) && sourceType.IsInstanceOfType(clone))
            {
                return clone;
            }

            // GetProperties here includes indexers, but the clone's list from GetPublicProperties
            // omits them, so CloneProperties skips them as missing on the target.
            var sourceClassProperties = sourceType.GetProperties();

            var sourcePropertyNames = (from x in sourceClassProperties select x.Name).ToList();

            var cloneValue = Activator.CreateInstance(sourceType);

            var cloneClassProperties = cloneValue.GetPublicProperties();

            // Nesting raises the level passed to copyProperty. When cloning an Order, (0,
            // "Customer") is asked first, then (1, "Address") for the Customer's own property.
            CloneProperties(level + 1, sourceValue, sourceClassProperties, cloneValue, cloneClassProperties, sourcePropertyNames, copyProperty, clones);

            return cloneValue;
        }

        private static object CloneArray(int level, Type sourceType, object sourceValue, Func<(int, string), bool> copyProperty,
            ConditionalWeakTable<object, object> clones)
        {
            // A jagged array such as int[][] has rank 1 and passes this check. Its inner arrays
            // are classes with no parameterless constructor, so they are shared by reference.
            if (sourceType.GetArrayRank() > 1)
            {
                throw new NotSupportedException("Multi-dimensional arrays are not supported");
            }

            // ReSharper disable once PossibleNullReferenceException
            var itemType = sourceType.GetElementType();

            if (itemType == null)
            {
                throw new InvalidOperationException("This can not happen");
            }

            var sourceList = (Array)sourceValue;

            var cloneList = Array.CreateInstance(itemType, sourceList.Length);

            // Decided once per array from the element type, not from each item's runtime type.
            var cloneItems = IsClonedElementType(itemType);

            for (var i = 0; i < sourceList.Length; i++)
            {
                var item = sourceList.GetValue(i);

                var cloneItem = item;

                if (item != null && cloneItems)
                {
                    // Elements pass the same level, and CloneClass adds one for their properties;
                    // copyProperty is not called for each element.
                    cloneItem = CloneClass(level, itemType, item, copyProperty, clones);
                }

                cloneList.SetValue(cloneItem, i);
            }

            return cloneList;
        }

        private static object CloneList(int level, Type sourceType, object sourceValue, Func<(int, string), bool> copyProperty,
            ConditionalWeakTable<object, object> clones)
        {
            // A declared List<Foo> is rebuilt as itself. A declared IList<Foo> holding a List<Foo>
            // uses the runtime List<Foo>. A non-generic ArrayList gets item type object below, so
            // its items are shared.
            var listType = sourceType.IsGenericType && !sourceType.IsInterface ? sourceType : sourceValue.GetType();

            // Takes the T of the first IList<T> that the list type implements, or object if there
            // is none.
            var itemType = listType.GetInterfaces()
                .Where(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IList<>))
                .Select(x => x.GetGenericArguments()[0])
                .FirstOrDefault() ?? typeof(object);

            var sourceList = (IList)sourceValue;

            // Rebuilds the declared generic list type, or the runtime list type when the declared type
            // is an interface or not generic, which needs a parameterless constructor.
            var cloneList = (IList)Activator.CreateInstance(listType);

            CopyList(level, sourceList, cloneList, itemType, copyProperty, clones);

            return cloneList;
        }

        private static void CopyList(int level, IEnumerable sourceList, IList targetList, Type elementType, Func<(int, string), bool> copyProperty,
            ConditionalWeakTable<object, object> clones)
        {
            // Clearing first makes the target hold exactly the source items, dropping whatever a
            // read-only target list held before.
            targetList.Clear();

            var cloneItems = IsClonedElementType(elementType);

            foreach (var item in sourceList)
            {
                var cloneItem = item;

                if (item != null && cloneItems)
                {
                    cloneItem = CloneClass(level, elementType, item, copyProperty, clones);
                }

                targetList.Add(cloneItem);
            }
        }

        /// <summary>
        /// Elements of a class that can be created (not string, object or abstract, with a parameterless constructor)
        /// are cloned; others are copied by reference.
        /// </summary>
        private static bool IsClonedElementType(Type elementType)
        {
            return elementType.IsClass && elementType != typeof(string) &&
                   elementType != typeof(object) && !elementType.IsAbstract &&
                   elementType.GetConstructor(Type.EmptyTypes) != null;
        }
    }
}
