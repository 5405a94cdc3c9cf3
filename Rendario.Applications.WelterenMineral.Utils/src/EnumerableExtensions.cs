using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;

namespace Rendario.Applications.WelterenMineral.Utils
{
    public static class EnumerableExtensions
    {
        public static IEnumerable<TResult> SelectWithIndex<T, TResult>(this IEnumerable<T> source, Func<T, int, TResult> selector)
        {
            return source.Select(selector);
        }

        public static void ForEachWithIndex<T>(this IEnumerable<T> source, Action<T, int> action)
        {
            var index = 0;
            foreach (var item in source)
                action(item, index++);
        }

        public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
        {
            foreach (var item in source)
                action(item);
        }

        public static Dictionary<TKey, TValue> ToDictionary<TKey, TValue>(this IEnumerable<KeyValuePair<TKey, TValue>> source)
        {
            return source.ToDictionary(kv => kv.Key, kv => kv.Value);
        }

        public static TValue GetOrDefault<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue defaultValue = default(TValue))
        {
            TValue value;
            return dictionary.TryGetValue(key, out value) ? value : defaultValue;
        }

        /// <summary>
        /// Every item whose index is the next multiple of the step (rounded down), e.g. a step of
        /// 2.5 over 10 items takes items 0, 2, 5 and 7.
        /// </summary>
        public static IEnumerable<T> GetEvery<T>(this ICollection<T> source, float step)
        {
            var list = source as IList<T> ?? source.ToList();
            for (var i = 0; (int)(i * step) < list.Count; i++)
                yield return list[(int)(i * step)];
        }

        /// <summary>
        /// "a", "a and b", "a, b and c".
        /// </summary>
        /// <summary>
        /// The elements with the smallest key (MoreLinq's MinBy under a name that does not clash with the framework's).
        /// </summary>
        public static IEnumerable<T> MinByReplacement<T, TKey>(this IEnumerable<T> source, Func<T, TKey> selector)
        {
            return MoreLinq.MoreEnumerable.MinBy(source, selector);
        }

        public static string Join<T>(this IEnumerable<T> source, string separator)
        {
            return string.Join(separator, source);
        }

        public static string MakeHumanReadableList(this IEnumerable<string> items)
        {
            var list = items.ToList();
            if (list.Count <= 1)
                return list.FirstOrDefault() ?? string.Empty;
            return string.Join(", ", list.Take(list.Count - 1)) + " and " + list.Last();
        }

        /// <summary>
        /// The member a lambda such as <c>() => x.Name</c> reads.
        /// </summary>
        public static MemberInfo GetMemberInfo(this LambdaExpression expression)
        {
            var body = expression.Body;
            if (body is UnaryExpression unary)
                body = unary.Operand;
            if (body is MemberExpression member)
                return member.Member;
            if (body is MethodCallExpression call)
                return call.Method;
            throw new ArgumentException("The expression does not refer to a member", nameof(expression));
        }
    }

    public static class EnumExtensions
    {
        public static IEnumerable<T> GetValues<T>()
        {
            return Enum.GetValues(typeof(T)).Cast<T>();
        }
    }
}
