/*
 * Base of every query tree node, and the entry point that turns a tree into its encoded parts. On
 * first use, Generate builds a hash filter fed by the match-all promotion pass, bytecode for
 * whatever that pass returns, and a collection of typed values that both refer to by slot. The two
 * encoded blobs are then added to that collection themselves, flagged as hash filter and query
 * expression. The three getters and the formatting methods all share this single generation.
 */
using System;
using System.Text;
using Aldator.Client.QuerySupport.Compiler;
using Aldator.Client.QuerySupport.TypeSystem;

namespace Aldator.Client.QuerySupport.Generation
{
    internal abstract class QueryExpression
    {
        private HashQueryRepresentation? _hashRepresentation;
        private QueryExpressionRepresentation? _queryRepresentation;
        private QuerySpecCollection? _querySpec;

        #region query generation

        #region Public interface

        internal abstract void GenerateExpression(QueryExpressionRepresentation queryRepresentation, QuerySpecCollection indexCollection);

        internal QueryExpressionRepresentation GetQueryByteCode()
        {
            Generate();
            return _queryRepresentation;
        }


        internal HashQueryRepresentation GetHashQueryRepresentation()
        {
            Generate();
            return _hashRepresentation;
        }

        internal QuerySpecCollection GetQuerySpecCollection()
        {
            Generate();
            return _querySpec;
        }


        protected internal virtual bool IsTerminalValue { get; } = false;

        /// <summary>
        /// The default keeps the node for bytecode and writes no hash entries; an override
        /// returning null means the node was fully expressed in the hash filter.
        /// </summary>
        internal virtual QueryExpression? PromoteHashMatchAllCompares(HashQueryRepresentation hashRepresentation, QuerySpecCollection indexCollection)
            => this;

        internal virtual QueryExpression? PromoteHashMatchAnyCompares(HashQueryRepresentation hashRepresentation, QuerySpecCollection indexCollection)
            => this;

        internal string ToString(IndexedPropertiesManager propManager) => Format(propManager);

        internal string ToString(Type entityType) => Format(IndexedPropertiesManager.GetManager(entityType));
        #endregion Public interface

        private string Format(IndexedPropertiesManager? propManager)
        {
            Generate();

            var builder = new StringBuilder();
            if (_hashRepresentation.Count > 0)
            {
                builder.Append(_hashRepresentation.ToString(propManager, _querySpec));
            }

            if (_queryRepresentation.Count > 0)
            {
                builder.Append(_queryRepresentation.ToString(propManager, _querySpec));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Runs only once per node: _querySpec doubles as the done flag, so later calls reuse the
        /// same results.
        /// </summary>
        private void Generate()
        {
            if (_querySpec is null)
            {
                _hashRepresentation = new HashQueryRepresentation();
                _queryRepresentation = new QueryExpressionRepresentation();
                _querySpec = new QuerySpecCollection();

                _hashRepresentation.Emit(MatchOptions.MatchAll);
                var qs = PromoteHashMatchAllCompares(_hashRepresentation, _querySpec);

                if (_hashRepresentation.Count > 0)
                {
                    // The hash bytes are copied into the collection only after promotion has
                    // finished writing them.
                    var h = _querySpec.Add(TypedIndexValue.Create<byte[]>(_hashRepresentation.GetBytes()));
                    _querySpec.SetAttributes(h, IndexValueAttributes.IsHashFilter);
                }
                if (qs != null)
                {
                    // A null result means the hash filter covered the whole tree, and then no
                    // bytecode blob is stored.
                    qs.GenerateExpression(_queryRepresentation, _querySpec);

                    var q = _querySpec.Add(TypedIndexValue.Create<byte[]>(_queryRepresentation.GetBytes()));
                    _querySpec.SetAttributes(q, IndexValueAttributes.IsQueryExpression);
                }
            }
        }
    }
    #endregion query generation
}
