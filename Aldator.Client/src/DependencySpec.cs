/*
 * Identifies one cache entry as a dependency by pairing an encoded object key with the store it
 * lives in. Create encodes a key through the cache's key encoder. ToKey reverses this: it first
 * rejects a cache whose id differs from the key's app id, then rebuilds either a keystring or the
 * key from its managed bytes.
 */
using System;
using System.ComponentModel;

using NK = Aldator.Client.Net;
using Aldator.Client.KeyEncoding;

namespace Aldator.Client
{
// Information for building a Dependency.
public
struct DependencySpec
{
    public
    static DependencySpec Create<TKey, TValue>( Cache<TKey, TValue> cache, TKey key )
    {
        if( cache == null ){
            throw new ArgumentNullException( nameof(cache) );
        }

        KeyEncodingResult keyInfo = cache.KeyEncoder.Encode( key );
        return new DependencySpec( cache.KeyEncoder.ToObjectKey( keyInfo, cache.Id ), cache.Store );
    }

    internal
    DependencySpec( NK.ObjectKey objKey, NK.Store store )
    {
        ObjectKey = objKey;
        Store = store;
    }

    public
    TKey ToKey<TKey, TValue>( Cache<TKey, TValue> cache )
    {
        if( cache == null ){
            throw new ArgumentNullException( nameof(cache) );
        }

        if( cache.Id != ObjectKey.AppId ){
            throw new ArgumentException(
                "Parent is not associated with supplied cache instance.",
                nameof(cache) );
        }

        if( cache.KeyEncoder.IsStringEncoder ){
            // String encoders are cast through object, so TKey must really be string here or the
            // cast throws InvalidCastException.
            return (TKey) (object) cache.KeyEncoder.GetKeystring( ObjectKey, Store );
        }else{
            return cache.KeyEncoder.FromBytes( ObjectKey.ManagedKeyBytes );
        }
    }

    [EditorBrowsable( EditorBrowsableState.Never )]
    public NK.ObjectKey ObjectKey { get; }

    internal NK.Store Store { get; }

    public uint CacheId => ObjectKey.AppId;
}
}
