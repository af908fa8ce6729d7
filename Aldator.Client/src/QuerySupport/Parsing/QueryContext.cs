using System.Collections.Generic;
using System.Linq.Expressions;
using System;
using Aldator.Client;
using Aldator.Client.QuerySupport.TypeSystem;
using Aldator.Client.QuerySupport.Generation;

namespace Aldator.Client.QuerySupport.Parsing
{
    internal abstract class QueryContext
    {
        public TranslatorResult TranslatorResult = new TranslatorResult();

        public QueryContext(Type sourceElementType)
        {
            UpdateIndexedPropertiesManager(sourceElementType);
        }

        /// <summary>
        /// Gets the indexed properties manager.
        /// <para> The index manager is a collection of indexed properties for a specific type</para>.
        /// </summary>
        /// 
        /// <value>The indexed properties manager.</value>
        public IndexedPropertiesManager IndexedPropertiesManager { get; private set; }

        /// <summary>
        /// Updates the indexed properties manager.
        /// </summary>
        /// <param name="filteredElementType">Type of the filtered element.</param>
        public void UpdateIndexedPropertiesManager(Type filteredElementType)
        {
            TranslatorResult.FilteredElementType = filteredElementType;
            IndexedPropertiesManager = QuerySupport.IndexedPropertiesManager.GetManager(filteredElementType)
                ?? throw new NotSupportedException(String.Format("Type {0} is not annotated with the SydavanIndex attribute and has no annotated properties.", filteredElementType.FullName));
        }

        public TypedIndexValue GetTagsBitmap(Expression tags)
        {
            return TypedIndexValue.Create(GetSparseBitmap(tags));
        }

        public int TagsPropertySlot { get { return 0; } }
        public (TypedIndexValue, TypedIndexValue) GetTagsBitmap(Expression tagsSet, Expression tagsNotSet)
        {
            SparseBitmap setBits = GetSparseBitmap(tagsSet);
            return (TypedIndexValue.Create(GetSparseBitmap(tagsNotSet).Or(setBits)), TypedIndexValue.Create(setBits));
        }

        private SparseBitmap GetSparseBitmap(Expression tags)
        {
            var constTags = tags as ConstantExpression;
            if (constTags != null)
            {
                if (constTags.Value is IEnumerable<string> tagList)
                {
                    return TagDictionary.GetBitsCorrespondingTo(tagList);
                }
                if (constTags.Value is string tagListAsString)
                {
                    return TagDictionary.GetBitsCorrespondingTo(new [] { tagListAsString });
                }
            }
            throw new NotSupportedException(string.Format("Unable to extract tag list from {0}", tags));
        }

        /// <summary>
        /// Adds the type signature filter.
        /// </summary>
        /// <param name="searchedItemType">Type of the searched item.</param>
        public void AddTypeSignatureFilter(Type searchedItemType)
        {
            var idxProp = IndexedPropertiesManager[searchedItemType];
            var byteIndexValue = new LiteralExpression(idxProp.TypeSignature);
            var indexedPropertyExpression = new IndexedPropertyExpression(IndexedPropertiesManager, searchedItemType);
            var filterQuery = idxProp.IsHashed
                ? new HashableCompareValuesExpression(byteIndexValue, indexedPropertyExpression)
                : new CompareValuesExpression(byteIndexValue, indexedPropertyExpression, ComparisonOperator.Equal);
            TranslatorResult.AddQueryExpressionTerm(filterQuery);
        }

        abstract public TagDictionary TagDictionary { get; }
    }

    /// <summary>
    /// <para>Query context is an object used when parsing queries for a cache.</para>
    /// <para>Any query (not Enumerating queries) return an IQueryable that is convertible to Aldator query language.</para>
    /// </summary>
    /// 
    /// <typeparam name="TKey">Type of key</typeparam>
    /// <typeparam name="TValue">Type of values cached</typeparam>
    internal class QueryContext<TKey, TValue> : QueryContext
    {
        public QueryContext(Cache<TKey, TValue> cache) : base(typeof(TValue)){ Cache = cache;}

        public override TagDictionary TagDictionary { get { return Cache.TagDictionary; } }

        public Cache<TKey, TValue> Cache { get; }
    }
}
