/// <summary>
/// Contracts for opening, stepping, resetting and releasing cursors, plus a two-argument callback
/// delegate.
/// </summary>
internal interface ICursorSource
{
    ICursor OpenCursor();
}

internal interface ICursor
{
    bool MoveNext();
    object Current();
    void Reset();
}

internal interface IReleasable
{
    void Release();
}

public delegate void PairAction<T0, T1>(T0 first, T1 second);
