// The project's collection helpers (PriviRo.Helpers).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace PriviRo.Helpers
{
    public class FixedSizedQueue<T>
    {
        readonly ConcurrentQueue<T> queue = new ConcurrentQueue<T>();

        public int Size { get; }
        public int Count => queue.Count;

        public event Action DataEnqueued;
        public event Action DataCleared;

        public FixedSizedQueue(int size)
        {
            Size = size;
        }

        public void Enqueue(T item)
        {
            queue.Enqueue(item);
            // After each add, the oldest items are dropped until Count is at most Size. With Size
            // 3, the fourth Enqueue discards the first item; with Size 0 the queue ends up empty.
            while (queue.Count > Size && queue.TryDequeue(out _)) { }
            DataEnqueued?.Invoke();
        }

        public T[] ToArray() => queue.ToArray();
    }

    public class GroupedObservableCollection<T> : ObservableCollection<T>
    {
        public string Title { get; set; }

        public GroupedObservableCollection(string title, IEnumerable<T> items) : base(items)
        {
            Title = title;
        }
    }

    public static class CollectionExtensions
    {
        public static void SafeAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, TValue value)
        {
            // On a duplicate key the first value is kept and no exception is thrown.
            if (!dictionary.ContainsKey(key))
                dictionary.Add(key, value);
        }
    }

    public static class StringExtensions
    {
        public static string CapitalizeFirstLetterOnly(this string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            // Only the first character is uppercased and the rest lowercased: "hELLO wORLD"
            // becomes "Hello world".
            return char.ToUpperInvariant(text[0]) + text.Substring(1).ToLowerInvariant();
        }

        public static string Truncate(this string text, int maxLength, bool addEllipses)
        {
            if (text == null || text.Length <= maxLength)
                return text;
            // With ellipses, the result is maxLength long in total: a 10-character text with
            // maxLength 8 keeps 5 characters plus "...". For maxLength below 3, the result is
            // "..." alone.
            return addEllipses ? text.Substring(0, Math.Max(0, maxLength - 3)) + "..." : text.Substring(0, maxLength);
        }
    }
}
