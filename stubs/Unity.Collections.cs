// Stand-in for Unity.Collections: NativeArray in unmanaged memory (a raw pointer sees the same
// elements as the indexer), the allocators, and the fixed-size UTF-8 strings.
using System.Runtime.InteropServices;
using System.Text;

namespace Unity.Collections
{
    public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

    public unsafe struct NativeArray<T> : IDisposable where T : unmanaged
    {
        internal T* Buffer;
        private int _length;

        public NativeArray(int length, Allocator allocator)
        {
            // The allocator argument is ignored: every array comes from NativeMemory and lives
            // until Dispose, whereas Unity frees Allocator.Temp memory by itself at the end of the
            // frame.
            Buffer = (T*)NativeMemory.AllocZeroed((nuint)Math.Max(1, length), (nuint)sizeof(T));
            _length = length;
        }

        public NativeArray(T[] array, Allocator allocator) : this(array.Length, allocator)
        {
            for (int i = 0; i < array.Length; i++) Buffer[i] = array[i];
        }

        public int Length => _length;

        public bool IsCreated => Buffer != null;

        public T this[int index]
        {
            get => Buffer[Check(index)];
            set => Buffer[Check(index)] = value;
        }

        private int Check(int index)
        {
            if (Buffer == null) throw new ObjectDisposedException("The NativeArray has been deallocated.");
            if ((uint)index >= (uint)_length) throw new IndexOutOfRangeException($"Index {index} is out of range of '{_length}' Length.");
            return index;
        }

        public void Dispose()
        {
            if (Buffer == null) throw new ObjectDisposedException("The NativeArray is already disposed.");
            NativeMemory.Free(Buffer);
            Buffer = null;
            _length = 0;
        }

        public Enumerator GetEnumerator() => new Enumerator(this);

        /// <summary>
        /// Unlike Unity's NativeArray enumerator, this one implements neither IEnumerator&lt;T&gt;
        /// nor Dispose, so it serves plain foreach only.
        /// </summary>
        public struct Enumerator
        {
            private readonly NativeArray<T> _array;
            private int _index;

            internal Enumerator(NativeArray<T> array) { _array = array; _index = -1; }

            public bool MoveNext() => ++_index < _array.Length;

            public T Current => _array[_index];
        }
    }

    /// <summary>Text kept as UTF-8 of at most Capacity bytes; longer text throws, as in Unity.</summary>
    internal static class FixedText
    {
        internal static string Check(string text, int capacity)
        {
            if (Encoding.UTF8.GetByteCount(text) > capacity)
                throw new ArgumentException($"String '{text}' is too long for a fixed string of {capacity} bytes.");
            return text;
        }
    }

    public struct FixedString64Bytes
    {
        private readonly string _text;
        public FixedString64Bytes(string text) { _text = FixedText.Check(text, 61); }
        public override string ToString() => _text ?? "";
    }

    public struct FixedString128Bytes
    {
        private readonly string _text;
        public FixedString128Bytes(string text) { _text = FixedText.Check(text, 125); }
        public override string ToString() => _text ?? "";
    }

    public struct FixedString512Bytes
    {
        private readonly string _text;
        public FixedString512Bytes(string text) { _text = FixedText.Check(text, 509); }
        public override string ToString() => _text ?? "";
    }
}

namespace Unity.Collections.LowLevel.Unsafe
{
    public static unsafe class NativeArrayUnsafeUtility
    {
        public static void* GetUnsafeBufferPointerWithoutChecks<T>(NativeArray<T> array) where T : unmanaged => array.Buffer;
    }
}
