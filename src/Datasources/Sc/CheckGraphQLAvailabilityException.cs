/*
 * Exception type with the usual message and inner-exception constructors, marked serializable and
 * tagged with IMessageOnlyException; it adds no members of its own beyond the base Exception.
 */
using System;
using System.Runtime.Serialization;

namespace Sitecore.ZalneVio.Serialization.Client.Datasources.Sc
{
    [Serializable]
    public class CheckGraphQLAvailabilityException : Exception, IMessageOnlyException
    {
        public CheckGraphQLAvailabilityException()
        {
        }

        public CheckGraphQLAvailabilityException(string message)
            : base(message)
        {
        }

        public CheckGraphQLAvailabilityException(string message, Exception innerException)
            : base(message, innerException)
        {
        }

        /// <summary>
        /// Deserialization constructor that goes with the [Serializable] attribute, rebuilding the
        /// exception from SerializationInfo.
        /// </summary>
        protected CheckGraphQLAvailabilityException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
        }
    }
}
