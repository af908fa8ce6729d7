using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace Aldator.Client.Net
{
    /// <summary>
    /// A block of request data that writes itself to a connection; Length is the exact number of
    /// bytes WriteTo writes.
    /// </summary>
    interface IStreamable
    {
        int Length { get; }

        void WriteTo(Stream stream);

        Task WriteToAsync(Stream stream, CancellationToken cancellationToken = default);
    }
}
