using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Remotion.Linq;

namespace Aldator.Client.QuerySupport.Async
{
    /// <summary>
    /// Async counterpart of Remotion's IQueryExecutor.
    /// </summary>
    internal interface IAsyncQueryExecutor
    {
        Task<IEnumerable<T>> ExecuteCollectionAsync<T>(QueryModel queryModel, CancellationToken cancellationToken = default);

        Task<T> ExecuteScalarAsync<T>(QueryModel queryModel, CancellationToken cancellationToken = default);

        Task<T> ExecuteSingleAsync<T>(QueryModel queryModel, bool returnDefaultWhenEmpty, CancellationToken cancellationToken = default);
    }
}
