/*
 * Small sequence helpers: eager per-item actions, index-aware iteration and projection, and an
 * order-insensitive string key for a list.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garbedor.Infra.SensorHelper
{
  public static class LinqExtensions
  {
    /// <summary>
    /// This one-argument void delegate is what Func&lt;TSource&gt; in Update refers to; the
    /// three-argument Func in SelectWithIndex still resolves to System.Func.
    /// </summary>
    public delegate void Func<in TArg0>(TArg0 element);

    /// <summary>
    ///     Apply an action to every item in an enumeration; enumerates eagerly.
    /// </summary>
    /// <typeparam name="T"> Enumeration item type. </typeparam>
    /// <param name="source"> Enumeration to iterate. </param>
    /// <param name="update"> Action to invoke on every item. </param>
    /// <returns> The number of items processed. </returns>
    public static int Update<TSource>(this IEnumerable<TSource> source, Func<TSource> update)
    {
      if (source == null)
      {
        throw new ArgumentNullException("source");
      }

      if (update == null)
      {
        throw new ArgumentNullException("update");
      }

      // Elements reach update by value, so changes to a struct copy would never reach the source;
      // value types are refused up front.
      if (typeof(TSource).IsValueType)
      {
        throw new NotSupportedException("value type elements are not supported by update.");
      }

      var count = 0;

      foreach (var value in source)
      {
        update(value);
        count++;
      }
      return count;
    }

    public static void ForEach<T>(this IEnumerable<T> source, Action<T> action)
    {
      if (source == null)
        throw new ArgumentNullException("source");
      if (action == null)
        throw new ArgumentNullException("action");

      foreach (T item in source)
        action(item);
    }

    public static void ForEachWithIndex<T>(this IEnumerable<T> enumeration, Action<T, int> action)
    {
      int index = 0;
      foreach (T item in enumeration)
      {
        action(item, index++);
      }
    }

    /// <summary>
    /// Lazy: the projection runs only as the result is enumerated, with indices starting at 0, and
    /// the enumerator is disposed when iteration ends or stops early.
    /// </summary>
    public static IEnumerable<TResult> SelectWithIndex<TSource, TResult>(this IEnumerable<TSource> source, Func<TSource, int, TResult> projection)
    {
      using (IEnumerator<TSource> iterator = source.GetEnumerator())
      {
        int index = 0;
        while (iterator.MoveNext())
        {
          yield return projection(iterator.Current, index++);
        }
      }
    }

    /// <summary>
    /// Sorting the string forms makes the key independent of list order: [3, 1, 2] and [2, 3, 1]
    /// both give "1;2;3".
    /// </summary>
    public static string AsKey<T>(this List<T> list)
    {
      var items = list.Select(x => x.ToString())
                      .OrderBy(x => x)
                      .ToArray();

      return string.Join(";", items);
    }
  }
}
