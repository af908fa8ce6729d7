using System.IO;

namespace Aldator.Modules.Abstractions
{
    /// <summary>
    /// A type that supports reduce-style processing. Reduce style processing consists of an "eval" method that is applied
    /// to each logical data object, which produces an accumulator object, as well as a "reduce" method that
    /// gives the values produced back to the client.
    /// </summary>
    public abstract class ReduceApiProcessor<TSydavanObject, TAccumulator>
    {
        /// <summary>
        /// An "eval" method that will be invoked for each cached object on each container in which the object is
        /// stored. This method produces an accumulator type (of type <typeparamref name="TAccumulator"/>)
        /// which is similar to a "mapper" in Hadoop MapReduce. This process is not guaranteed to run in any
        /// particular order.
        /// </summary>
        /// <param name="context">An <see cref="ApiProcessingContext{TSydavanObject}"/> that contains state and methods useful for
        /// processing API calls.</param>
        /// <param name="accumulator">An accumulator that may be useful to the <see cref="Evaluate"/> method. Only one invocation
        /// of <see cref="Evaluate(ApiProcessingContext{TSydavanObject}, TAccumulator, TSydavanObject, byte[])"/> will be running for any given accumulator
        /// at a particular time. Accumulators are passed in when multiple objects from the same container
        /// in a grid are accumulated in the same evaluation pass.
        /// </param>
        /// <param name="sydavanObject">The logical data object on which the method will operate.</param>
        /// <param name="parameter">An optional parameter specific to the remote method.
        /// It should be passed along to <see cref="RestSessionApiHandler.ExecuteModuleApiCallAsync(string, string, Stream?, System.TimeSpan?)"/></param>
        /// <returns>An eval result, indicating the accumulator value produced by the evaluation, as well as a processing result.
        /// The processing result instructs Aldator on disposition of the object.</returns>
        public abstract EvalResult<TAccumulator> Evaluate(ApiProcessingContext<TSydavanObject> context, TAccumulator? accumulator, TSydavanObject sydavanObject, byte[]? parameter);

        /// <summary>
        /// The "reduce" method which forms the basis of the second half of a MapReduce operation. Once all
        /// "eval" function invocations have taken place, accumulators from each invocation are passed to
        /// this method until only a single accumulator remains. This accumulator is then passed back to the client
        /// in the <see cref="RestSessionApiHandler.ExecuteModuleApiCallAsync(string, string, Stream?, System.TimeSpan?)"/> method.
        /// </summary>
        /// <param name="accumulator1">An accumulator of type <typeparamref name="TAccumulator"/>.</param>
        /// <param name="accumulator2">An accumulator of another type of <typeparamref name="TAccumulator"/>.</param>
        /// <returns>An accumulator reduced from accumulator1 and accumulator2.</returns>
        public abstract TAccumulator Reduce(TAccumulator? accumulator1, TAccumulator? accumulator2);

        /// <summary>
        /// Deserializes an accumulator of type <typeparamref name="TAccumulator"/> from the data in the
        /// stream. The method should call Deserialize on the appropriate reader to create an accumulator and return it.
        /// </summary>
        /// <returns>TAccumulator</returns>
        public abstract TAccumulator DeserializeAccumulator(Stream stream);

        /// <summary>
        /// Serialize an accumulator of type <typeparamref name="TAccumulator"/> to bytes and store it to
        /// the stream. The method should call Serialize on the appropriate writer
        /// </summary>
        public abstract void SerializeAccumulator(TAccumulator accumulator, Stream stream);

        /// <summary>
        /// Method to create an accumulator type, given a module name and operation ID.
        /// </summary>
        /// <param name="moduleName">The name of the module that is associated with this call.</param>
        /// <param name="operationId">The optional string Id identifying the API operation.</param>
        /// <returns>A new object that should be used as the basis of a new instance.</returns>
        public abstract TAccumulator AccumulatorFactory(string moduleName, string operationId);
    }
}
