using System.IO;

namespace Aldator.Modules.Abstractions
{
    /// <summary>
    /// A type that supports for-each-style processing. For-each style processing is useful when you must apply
    /// some function against a large number of objects.
    /// </summary>
    public abstract class ForEachApiProcessor<TSydavanObject>
    {
        /// <summary>
        /// An "eval-style" method that will be invoked for each cached object on each container in which the object
        /// is stored. Each invokation of the method is single-threaded because it is performed within the
        /// Aldator grid node's object serialization engine, which supports only a single serialized invocation
        /// of an single object at a time.
        /// </summary>
        /// <param name="context">An <see cref="ApiProcessingContext"/> that contains state and methods useful for
        /// processing API calls.</param>
        /// <param name="sydavanObject">The logical data object on which the method will operate.</param>
        /// <param name="parameter">An optional parameter that is specific to the remote method.
        /// It should be passed along to <see cref="RestSessionApiHandler.ExecuteModuleApiCallAsync(string, string, System.IO.Stream?, System.TimeSpan?)"/></param>
        /// <returns>A <see cref="ProcessingResult"/> that indicates what to do with the object after the method is complete.</returns>
        public abstract ProcessingResult Evaluate(ApiProcessingContext<TSydavanObject> context, TSydavanObject sydavanObject, byte[]? parameter);
    }
}
