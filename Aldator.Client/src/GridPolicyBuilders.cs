/*
 * Assembles timeout, geo-server, backing-store, priority and dependency settings into a
 * CreatePolicy. CreatePolicyBuilder holds mutable settings with defaults and can be seeded from an
 * existing policy. It collects dependencies as encoded keys paired with their store. Build checks
 * the coherency interval and passes everything to CreatePolicy's internal constructor.
 * CreatePolicy keeps its own copy of the dependencies, and CheckDependencies, run against a target
 * cache, rejects any dependency from a different store.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

using Aldator.Client.KeyEncoding;
using NK = Aldator.Client.Net;

namespace Aldator.Client
{
public
class CreatePolicyBuilder
{
    /// <summary>
    /// Defaults applied by the parameterless constructor; _minCoherencyInterval is the floor Build
    /// enforces under the Notify coherency policy.
    /// </summary>
    private static readonly TimeSpan _defaultBackingStoreInterval = TimeSpan.FromMinutes(4.0);
    private static readonly TimeSpan _defaultCoherencyInterval = TimeSpan.FromMinutes(4.0);
    private static readonly TimeSpan _minCoherencyInterval = TimeSpan.FromSeconds(1.0);

    /// <summary>
    /// Starts with a zero absolute timeout, replication and remote access allowed, no automatic
    /// coherency refresh, no backing store and normal preemption priority. NewCacheName and the
    /// dependency list stay null until set.
    /// </summary>
    public
    CreatePolicyBuilder()
    {
        Timeout = TimeSpan.Zero;
        TimeoutType = TimeoutType.Absolute;
        GeoServerPushPolicy = GeoServerPushPolicy.AllowReplication;
        GeoServerPullPolicy = GeoServerPullPolicy.AllowRemoteAccess;
        GeoServerCoherencyInterval = _defaultCoherencyInterval;
        GeoServerCoherencyPolicy = GeoServerCoherencyPolicy.NoAutoRefresh;
        BackingStoreEventInterval = _defaultBackingStoreInterval;
        BackingStoreMode = BackingStoreMode.None;
        PreemptionPriority = PreemptionPriority.Normal;

        _dependencies = null;
    }

    /// <summary>
    /// Dependencies go into a fresh list, so adding or clearing here never changes the source
    /// policy. If the source has none, the list stays null.
    /// </summary>
    public
    CreatePolicyBuilder( CreatePolicy createPolicy )
    {
        if( createPolicy == null ){
            throw new ArgumentNullException( nameof(createPolicy) );
        }

        Timeout = createPolicy.Timeout;
        TimeoutType = createPolicy.TimeoutType;
        GeoServerPushPolicy = createPolicy.GeoServerPushPolicy;
        GeoServerPullPolicy = createPolicy.GeoServerPullPolicy;
        GeoServerCoherencyPolicy = createPolicy.GeoServerCoherencyPolicy;
        GeoServerCoherencyInterval = createPolicy.GeoServerCoherencyInterval;
        BackingStoreEventInterval = createPolicy.BackingStoreEventInterval;
        BackingStoreMode = createPolicy.BackingStoreMode;
        PreemptionPriority = createPolicy.PreemptionPriority;
        NewCacheName = createPolicy.NewCacheName;

        if( createPolicy.Dependencies != null ){
            _dependencies = new List<DependencySpec>( createPolicy.Dependencies.Count );
            for( int i = 0; i < createPolicy.Dependencies.Count; i++ ){
                _dependencies.Add( createPolicy.Dependencies[i] );
            }
        }
    }

    public
    TimeSpan Timeout { get; set; }

    public
    TimeoutType TimeoutType { get; set; }

    public
    GeoServerPushPolicy GeoServerPushPolicy { get; set; }

    public
    GeoServerPullPolicy GeoServerPullPolicy { get; set; }

    public
    GeoServerCoherencyPolicy GeoServerCoherencyPolicy { get; set; }

    public
    TimeSpan GeoServerCoherencyInterval { get; set; }

    public
    TimeSpan BackingStoreEventInterval { get; set; }

    public
    BackingStoreMode BackingStoreMode { get; set; }

    public
    PreemptionPriority PreemptionPriority { get; set; }

    [EditorBrowsable( EditorBrowsableState.Never )]
    public string NewCacheName { get; set; }

    List<DependencySpec> _dependencies;
    /// <summary>
    /// Null until the first AddDependency, then the live list; after ClearDependencies it is an
    /// empty list rather than null.
    /// </summary>
    public IReadOnlyList<DependencySpec> Dependencies => _dependencies;

    /// <summary>
    /// Encodes the key with the cache's own encoder into an object key tagged with the cache id,
    /// then appends it paired with the cache's store. Duplicates are not checked, so adding the
    /// same key twice stores two entries.
    /// </summary>
    public
    void AddDependency<TKey, TValue>( Cache<TKey, TValue> cache, TKey key )
    {
        if( cache == null ){
            throw new ArgumentNullException( nameof(cache) );
        }
        if( key == null ){
            throw new ArgumentNullException( nameof(key) );
        }

        KeyEncodingResult keyInfo = cache.KeyEncoder.Encode( key );
        NK.ObjectKey objKey = cache.KeyEncoder.ToObjectKey( keyInfo, cache.Id );

        if( _dependencies == null ){
            _dependencies = new List<DependencySpec>( 2 );
        }

        _dependencies.Add( new DependencySpec( objKey, cache.Store ) );
    }

    public
    void ClearDependencies()
    {
        // Empties the list but keeps it. Build passes the empty list on, and CreatePolicy turns it
        // into null.
        _dependencies?.Clear();
    }

    /// <summary>
    /// The only check here: with Notify, a 0.5 s interval throws, while the same interval with
    /// NoAutoRefresh is accepted. Store consistency is checked later by
    /// CreatePolicy.CheckDependencies.
    /// </summary>
    public
    CreatePolicy Build()
    {
        if( GeoServerCoherencyPolicy == GeoServerCoherencyPolicy.Notify &&
            GeoServerCoherencyInterval < _minCoherencyInterval ){

            throw new ArgumentOutOfRangeException(
                "GeoServerCoherencyInterval",
                GeoServerCoherencyInterval.TotalSeconds,
                "GeoServerCoherencyInterval coherency interval must be at" +
                    " least 1 second when using Notify policy." );
        }

        // Arguments are positional and must stay in the constructor's parameter order, which
        // differs from the property order above.
        return new CreatePolicy( Timeout, TimeoutType, PreemptionPriority,
                                 GeoServerPushPolicy, GeoServerPullPolicy,
                                 GeoServerCoherencyPolicy,
                                 GeoServerCoherencyInterval,
                                 BackingStoreMode, BackingStoreEventInterval,
                                 _dependencies, NewCacheName );
    }
}

public
class CreatePolicy
{
    internal
    CreatePolicy(
        TimeSpan timeout,
        TimeoutType timeoutType,
        PreemptionPriority preemptionPriority,
        GeoServerPushPolicy geoServerPushPolicy,
        GeoServerPullPolicy geoServerPullPolicy,
        GeoServerCoherencyPolicy geoServerCoherencyPolicy,
        TimeSpan geoServerCoherencyInterval,
        BackingStoreMode backingStoreMode,
        TimeSpan backingStoreEventInterval,
        IList<DependencySpec> dependencies,
        string newCacheName
        )
    {
        Timeout = timeout;
        TimeoutType = timeoutType;
        PreemptionPriority = preemptionPriority;
        GeoServerPushPolicy = geoServerPushPolicy;
        GeoServerPullPolicy = geoServerPullPolicy;
        GeoServerCoherencyPolicy = geoServerCoherencyPolicy;
        GeoServerCoherencyInterval = geoServerCoherencyInterval;
        BackingStoreEventInterval = backingStoreEventInterval;
        BackingStoreMode = backingStoreMode;
        NewCacheName = newCacheName;

        // Copies the caller's list into a private array, so later builder edits don't reach this
        // policy. A null or empty list is stored as null.
        if( dependencies == null || dependencies.Count == 0 ){
            _dependencies = null;
        }else{
            _dependencies = new DependencySpec[dependencies.Count];
            for( int i = 0; i < dependencies.Count; i++ ){
                _dependencies[i] = dependencies[i];
            }
        }
    }

    /// <summary>
    /// Throws on the first dependency whose store differs from the cache's by the != operator, and
    /// does nothing when there are no dependencies. The exception names createPolicy as the faulty
    /// argument.
    /// </summary>
    internal
    void CheckDependencies<TKey, TValue>( Cache<TKey, TValue> cache )
    {
        if( _dependencies != null ){
            foreach( DependencySpec dep in _dependencies ){
                if( dep.Store != cache.Store ){
                    throw new ArgumentException( $"Dependencies must be in" +
                        $" the same AldaTor data grid.", "createPolicy" );
                }
            }
        }
    }

    public
    TimeSpan Timeout {get;}

    public
    TimeoutType TimeoutType {get;}

    public
    GeoServerPushPolicy GeoServerPushPolicy {get;}

    public
    GeoServerPullPolicy GeoServerPullPolicy {get;}

    public
    GeoServerCoherencyPolicy GeoServerCoherencyPolicy {get;}

    /// <summary>
    /// Settable after Build, like PreemptionPriority but unlike the other properties, so a value
    /// set here skips Build's one-second minimum for Notify.
    /// </summary>
    public
    TimeSpan GeoServerCoherencyInterval { get; set; }

    public
    TimeSpan BackingStoreEventInterval {get;}

    public
    BackingStoreMode BackingStoreMode {get;}

    public
    PreemptionPriority PreemptionPriority { get; set; }

    [EditorBrowsable( EditorBrowsableState.Never )]
    public string NewCacheName {get;}

    DependencySpec[] _dependencies;
    /// <summary>
    /// Null when the policy has no dependencies, so callers must check for null before counting.
    /// </summary>
    public IReadOnlyList<DependencySpec> Dependencies => _dependencies;
}
}
