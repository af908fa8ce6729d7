/*
 * Executes a re-linq QueryModel through an IAsyncQueryExecutor and wraps the result as
 * IStreamedData. ExecuteAsync reads the model's output info and builds a GenericTypeAdapter for
 * the result's item type by reflection. The adapter dispatches on the kind of that info to one of
 * three ExecuteQueryModelAsync overloads. They call the executor's collection, scalar or single
 * method respectively.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Remotion.Linq.Clauses.Expressions;
using Remotion.Linq.Clauses.ResultOperators;
using Remotion.Linq.Clauses.StreamedData;
using Remotion.Linq;
using Remotion.Linq.Parsing.ExpressionVisitors.TreeEvaluation;
using Remotion.Linq.Parsing.ExpressionVisitors.Transformation;
using Aldator.Client.QuerySupport.Parsing;

namespace Aldator.Client.QuerySupport.Async
{
    static class QueryModelExtensions
    {
        public static Task<IStreamedData> ExecuteAsync(this QueryModel queryModel, IAsyncQueryExecutor executor,
            CancellationToken cancellationToken = default)
        {
            if (executor == null)
                throw new ArgumentNullException(nameof(executor));
            if (queryModel == null)
                throw new ArgumentNullException(nameof(queryModel));
            if (executor == null)
                throw new ArgumentNullException(nameof(executor));

            // The output info decides both the item type for the adapter and which executor method
            // runs.
            IStreamedDataInfo streamedDataInfo = queryModel.GetOutputDataInfo();

            // MakeGenericType bridges a Type known only at run time to the generic T, so the
            // executor's generic methods can be called without knowing the result type statically.
            var typeAdapter = (IGenericTypeAdapter)Activator.CreateInstance(
                typeof(GenericTypeAdapter<>).MakeGenericType(GetItemType(streamedDataInfo)
                ))!;

            return typeAdapter.ExecuteQueryModelAsync(streamedDataInfo, queryModel, executor);
        }

        /// <summary>
        /// A sequence yields its item type, not the sequence type: a query producing
        /// IQueryable&lt;Order&gt; gives Order, while a Count() gives its DataType, int.
        /// </summary>
        static Type GetItemType(IStreamedDataInfo dataInfo) =>
            dataInfo is StreamedSequenceInfo streamedSequenceInfo ?
                streamedSequenceInfo.ResultItemType :
                dataInfo.DataType;


        interface IGenericTypeAdapter
        {
            Task<IStreamedData> ExecuteQueryModelAsync(IStreamedDataInfo dataInfo, QueryModel queryModel, IAsyncQueryExecutor executor);
        }
        class GenericTypeAdapter<T> : IGenericTypeAdapter
        {
            /// <summary>
            /// Each supported info kind maps to exactly one executor call; any other kind throws
            /// NotSupportedException.
            /// </summary>
            public Task<IStreamedData> ExecuteQueryModelAsync(IStreamedDataInfo dataInfo, QueryModel queryModel, IAsyncQueryExecutor executor)
            {
                switch (dataInfo)
                {
                    case StreamedSequenceInfo streamedSequenceInfo:
                        return streamedSequenceInfo.ExecuteQueryModelAsync<T>(queryModel, executor);

                    case StreamedScalarValueInfo streamedScalarValueInfo:
                        return streamedScalarValueInfo.ExecuteQueryModelAsync<T>(queryModel, executor);

                    case StreamedSingleValueInfo singleValueInfo:
                        return singleValueInfo.ExecuteQueryModelAsync<T>(queryModel, executor);

                    default:
                        throw new NotSupportedException($"StreamedDataInfo type {dataInfo.GetType().FriendlyName(true, true, true, true)} is not supported");
                }
            }
        }
        static async Task<IStreamedData> ExecuteQueryModelAsync<T>(this StreamedSequenceInfo streamedSequenceInfo,
            QueryModel queryModel, IAsyncQueryExecutor executor)
        {
            // The rebuilt sequence info takes the runtime type of the enumerable actually returned
            // while keeping the original item expression.
            IEnumerable<T> enumerable = await executor.ExecuteCollectionAsync<T>(queryModel).ConfigureAwait(false);
            return new StreamedSequence(enumerable, new StreamedSequenceInfo(enumerable.GetType(),
                streamedSequenceInfo.ItemExpression));
        }

        static async Task<IStreamedData> ExecuteQueryModelAsync<T>(this StreamedScalarValueInfo streamedScalarValueInfo,
            QueryModel queryModel, IAsyncQueryExecutor executor)
        {
            // Scalar results come from aggregate-style operators such as Count, so there is no
            // empty-result flag to pass.
            T item = await executor.ExecuteScalarAsync<T>(queryModel).ConfigureAwait(false);
            return new StreamedValue(item!, streamedScalarValueInfo);
        }

        static async Task<IStreamedData> ExecuteQueryModelAsync<T>(this StreamedSingleValueInfo singleValueInfo,
            QueryModel queryModel, IAsyncQueryExecutor executor)
        {
            // ReturnDefaultWhenEmpty tells the executor whether the operator was an OrDefault
            // form; what happens on an empty result otherwise is up to the executor.
            T item = await executor.ExecuteSingleAsync<T>(queryModel, singleValueInfo.ReturnDefaultWhenEmpty).ConfigureAwait(false);
            return new StreamedValue(item!, singleValueInfo);
        }
    }
}
