/// <summary>
/// Identifies a condition to be evaluated at cached object expiration time.
/// </summary>
enum ExpirationCodes : uint
{
    /// <summary>
    /// No expiration condition specified.
    /// </summary>
    STOR_EXP_NULL = 0,

    /// <summary>
    /// Object timeout has expired.
    /// </summary>
    STOR_EXP_TIMEOUT = 1,

    /// <summary>
    /// Object is being evicted due to lack of space,
    /// i.e., cache is full, and cache run-down is happening.
    /// </summary>
    STOR_EXP_LRUMEM = 2,

    /// <summary>
    /// Object expiration specified an attached
    /// dependency, and object is being removed due to the
    /// dependency condition.
    /// </summary>
    STOR_EXP_DEPEND = 3,

    /// <summary>
    /// Object expiration was requested due to being expired from
    /// a call to the _Invalidate method.
    /// </summary>
    STOR_EXP_INV_EVAL = 4,

    /// <summary>
    /// Object expiration specified attached dependency objects. In this case, the expiration mode
    /// (the invalidate value of the storing object), affects the expiration action. The StorMerge
    /// callback occurs only for Reject mode. This reason will be used in conjunction with
    /// StorMergeCallback or (StorEvaluateCallback if flags bit is set).
    /// The current value is ignored in this case. StorEvaluateCallback invoked once for Remove
    /// and Cascade modes to allow expiring any proxies. 
    /// </summary>
    STOR_EXP_INV_MERGE = 5,

    /// <summary>
    /// Object is being expired due to a call to invalidate with a
    /// storing object with no attached dependency objects.
    /// </summary>
    STOR_EXP_INV_EVAL_ONE_KEY = 6,

    /// <summary>
    /// Object is being evicted during refresh ahead phase.
    /// </summary>
    STOR_EXP_REFRESHA = 7,

    /// <summary>
    /// Object is being evicted during write behind phase.
    /// </summary>
    STOR_EXP_WRITEBEH = 8,

    /// <summary>
    /// Object is being evicted during erase behind phase.
    /// </summary>
    STOR_EXP_ERASEBEH = 9,

    /// <summary>
    /// <para>Proxy timeout has expired.</para>
    /// <para>This value must be defined greater than all expiration reasons that are allowed as
    /// inputs to StorEvaluateCallback and StorMergeCallback.</para>
    /// </summary>
    STOR_EXP_PROXY_TOUT = 10,

    /// <summary>
    /// Inv Grid Stop msg received.
    /// </summary>
    STOR_EXP_IG_STOP = 11,

    /// <summary>
    /// Inv Grid Signal msg received.
    /// </summary>
    STOR_EXP_IG_SIG = 12,

    /// <summary>
    /// Event notification thread terminated due to an exception while processing an event.
    /// </summary>
    STOR_EXP_IG_NOTIFY_EH = 14,

    /// <summary>
    /// Inv Grid Signal msg with meta received.
    /// </summary>
    STOR_EXP_IG_SIG_META = 15,

    /// <summary>
    /// Inv Grid Simulation Run iteration.
    /// </summary>
    STOR_EXP_IG_SIG_SIMRUN = 16,

    /// <summary>
    /// Inv Grid Simulation rekey mesage.
    /// </summary>
    STOR_EXP_IG_SIG_SIMREKEY = 17,

    /// <summary>
    /// Inv Grid Simulation start recording message.
    /// </summary>
    STOR_EXP_IG_SIG_STARTRECORD = 18,

    /// <summary>
    /// Inv Grid Simulation stop recording message.
    /// </summary>
    STOR_EXP_IG_SIG_STOPRECORD = 19,

}  // end of enum ExpirationCodes
