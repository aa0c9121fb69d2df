using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace VariantWeaver.Core {
    // Captures a dictionary's entry array, then lets the caller process it a
    // row at a time.
    public sealed class BoundedDictionaryCursor<TKey, TValue> where TValue : class {
        const BindingFlags Fields = BindingFlags.Instance | BindingFlags.Public |
            BindingFlags.NonPublic;
        /// <summary>
        /// The Dictionary's private entry array and count are read by reflection, trying both
        /// field-name spellings.
        /// </summary>
        static readonly FieldInfo Entries = FindField(typeof(Dictionary<TKey, TValue>),
            "_entries", "entries");
        static readonly FieldInfo Count = FindField(typeof(Dictionary<TKey, TValue>),
            "_count", "count");
        readonly Dictionary<TKey, TValue> source;
        readonly Queue<TKey> additions = new();
        readonly HashSet<TKey> queued = new();
        Array entries;
        FieldInfo entryKey, entryValue;
        int index, limit;
        public int Checked => index;
        public int Total => limit;
        /// <summary>
        /// Finished only when the captured range and the queued follow-ups are both exhausted.
        /// </summary>
        public bool Complete => index >= limit && additions.Count == 0;

        public BoundedDictionaryCursor(Dictionary<TKey, TValue> source) {
            this.source = source ?? throw new ArgumentNullException(nameof(source));
            BeginBatch();
        }

        /// <summary>
        /// Recaptures the current array and count. The read position is not reset, so already
        /// checked indexes are not revisited.
        /// </summary>
        public void BeginBatch() {
            if (Entries == null || Count == null)
                throw new InvalidOperationException(
                    "The native object table cannot be scanned safely on this runtime.");
            var array = Entries.GetValue(source) as Array;
            int count = (int)Count.GetValue(source);
            // The count must be non-negative and fit inside the array. A null array is accepted
            // only with a count of 0.
            if (count < 0 || (array == null ? count != 0 : count > array.Length))
                throw new InvalidOperationException(
                    "The native object table has an unsupported layout.");
            // Entry field metadata is resolved again only when the backing array object changes.
            if (array != null && !ReferenceEquals(entries, array)) {
                Type element = array.GetType().GetElementType();
                entryKey = element.GetField("key", Fields);
                entryValue = element.GetField("value", Fields);
                // The key and value field types must match TKey and TValue exactly, or reading
                // fails.
                if (entryKey?.FieldType != typeof(TKey) ||
                    entryValue?.FieldType != typeof(TValue))
                    throw new InvalidOperationException(
                        "The native object records cannot be read safely on this runtime.");
            }
            entries = array;
            limit = count;
        }

        public void Added(TKey key) {
            // Never insert into an enumerated Dictionary. A key is queued once as
            // a follow-up while continuing to use the captured array.
            if (queued.Add(key)) additions.Enqueue(key);
        }

        // A null value is either an empty entry or one that is no longer live in
        // the dictionary. Callers may skip it safely.
        public bool TryNext(out TValue value) {
            value = default;
            if (index < limit) {
                object record = entries.GetValue(index++);
                var entry = entryValue.GetValue(record) as TValue;
                // A null value in a record still consumes an index and returns true.
                if (entry == null) return true;
                var key = (TKey)entryKey.GetValue(record);
                // Prefer the live value if the record still owns the dictionary slot.
                if (source.TryGetValue(key, out var current) &&
                    ReferenceEquals(current, entry)) value = current;
                return true;
            }
            // A queued key that is no longer found yields a null value.
            if (additions.Count == 0) return false;
            var addedKey = additions.Dequeue();
            // Removing the key from queued lets a key that is added again be queued again.
            queued.Remove(addedKey);
            source.TryGetValue(addedKey, out value);
            return true;
        }
        static FieldInfo FindField(Type type, string first, string second) =>
            type.GetField(first, Fields) ?? type.GetField(second, Fields);
    }
}
