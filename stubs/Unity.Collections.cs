// Stand-in for Unity's Unity.Collections, which can't be had here: NativeArray holds its data
// in a managed array, and counts the arrays not yet disposed as Unity's leak check would.
namespace Unity.Collections;

using System;
using System.Threading;

public enum Allocator { Invalid, None, Temp, TempJob, Persistent }

public enum NativeArrayOptions { UninitializedMemory, ClearMemory }

public struct NativeArray<T> : IDisposable where T : struct
{
    private static int _live;
    private T[] _data;

    public NativeArray(int length, Allocator allocator, NativeArrayOptions options)
    {
        _data = new T[length];
        Interlocked.Increment(ref _live);
    }

    // Arrays of this element type allocated and not yet disposed.
    public static int Live => _live;

    public bool IsCreated => _data != null;

    public T this[int index]
    {
        get => _data[index];
        set => _data[index] = value;
    }

    public void Dispose()
    {
        if (_data == null) throw new ObjectDisposedException("NativeArray", "The array has already been disposed.");
        _data = null;
        Interlocked.Decrement(ref _live);
    }
}
