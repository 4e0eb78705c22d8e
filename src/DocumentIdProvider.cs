/*
 * Issues sequential node ids from one shared counter and wraps each raw value in a typed
 * NodeId<T>, reporting exhaustion as DocumentIdOverflowException.
 */
using ALBELOR.RichDoc.Model.Marker;

namespace ALBELOR.RichDoc.Model;

public class DocumentIdProvider
{
    private uint _counter;

    public DocumentIdProvider(uint startValue = 1)
    {
        _counter = startValue;
    }

    public uint NextRawId()
    {
        // The lock keeps concurrent callers from reading the same counter value.
        lock (this)
        {
            var current = _counter;
            // The value is returned before the increment, so the default start of 1 gives 1, 2, 3.
            // Checked arithmetic throws at uint.MaxValue instead of wrapping to 0, so that value
            // is never handed out.
            _counter = checked(_counter + 1);
            return current;
        }
    }

    /// <summary>
    /// Generates a new typed ID.
    /// Throws DocumentIdOverflowException if the 32-bit space is exhausted.
    /// </summary>
    public NodeId<T> GenerateId<T>() 
        where T : struct, INodeType
    {
        try
        {
            return new NodeId<T>(NextRawId());
        }
        catch (OverflowException)
        {
            throw new DocumentIdOverflowException("ID-Bereich des Dokuments ist erschöpft. Re-Indizierung erforderlich.");
        }
    }
}

[Serializable]
internal class DocumentIdOverflowException : Exception
{
    public DocumentIdOverflowException()
    {
    }

    public DocumentIdOverflowException(string? message) : base(message)
    {
    }

    public DocumentIdOverflowException(string? message, Exception? innerException) : base(message, innerException)
    {
    }
}
