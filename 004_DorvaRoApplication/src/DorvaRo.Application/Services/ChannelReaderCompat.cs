using System.Runtime.CompilerServices;
using System.Threading.Channels;

namespace DorvaRo.Application.Services;

/// <summary>net48: <c>ChannelReader&lt;T&gt;.ReadAllAsync</c> is missing from the .NET Framework build of
/// System.Threading.Channels; this reads the same way, item by item until the channel completes.</summary>
internal static class ChannelReaderCompat
{
    public static async IAsyncEnumerable<T> ReadAllAsync<T>(this ChannelReader<T> reader,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        while (await reader.WaitToReadAsync(cancellationToken).ConfigureAwait(false))
            while (reader.TryRead(out var item))
                yield return item;
    }
}
