/*
 * Maps index value holders onto query-spec parameters: the collection index of the first
 * hash-filter holder and of the first query-expression holder, each ushort.MaxValue when absent,
 * with merge operations always ushort.MaxValue.
 */
using Aldator.Client.Net;
using Aldator.Client.QuerySupport.TypeSystem;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;

namespace Aldator.Client.QuerySupport {
  internal class QuerySpecCollection : TypedIndexCollection, IStreamable {
    private protected override void SetParameters(ref BlobValueCollectionParameters parameters, IEnumerable<IndexValueHolder> indexValueHolders) {
      // Casting to ushort? lets FirstOrDefault return null when nothing matches, so ?? can supply
      // the sentinel; Attributes must equal the flag exactly.
      parameters.QuerySpecParams.HashtableFilter = indexValueHolders.Where(h => h.Attributes == IndexValueAttributes.IsHashFilter).Select(h => (ushort?)(h.IndexCollectionIndex)).FirstOrDefault() ?? ushort.MaxValue;
      parameters.QuerySpecParams.ExpressionQuery = indexValueHolders.Where(h => h.Attributes == IndexValueAttributes.IsQueryExpression).Select(h => (ushort?)(h.IndexCollectionIndex)).FirstOrDefault() ?? ushort.MaxValue;
      parameters.QuerySpecParams.MergeOperations = ushort.MaxValue;
    }
  }
}
