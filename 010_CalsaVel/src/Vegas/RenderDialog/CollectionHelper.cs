using System.Collections;
using System.Collections.Generic;

namespace CalsaVel.Vegas.RenderDialog
{
  /// <summary>
  /// Utility class for working with collections.
  /// </summary>
  public static class CollectionHelper
  {
    /// <summary>
    /// Moves the value to the front of the collection and removes entries beyond the limit.
    /// </summary>
    /// <typeparam name="T">The type of the collection items</typeparam>
    /// <typeparam name="C">The type of the collection</typeparam>
    /// <param name="collection">The collection to update</param>
    /// <param name="value">The value to place first</param>
    /// <param name="limit">The maximum number of entries to keep</param>
    public static void AddToLimitedCollection<T, C>(C collection, T value, int limit) where C : ICollection<T>, IList<T>
    {
      collection.Remove(value);
      collection.Insert(0, value);

      while (collection.Count > limit)
      {
        collection.RemoveAt(collection.Count - 1);
      }
    }
  }
}
