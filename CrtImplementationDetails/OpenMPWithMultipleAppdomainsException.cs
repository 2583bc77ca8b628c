using System;
using System.Runtime.Serialization;

namespace CrtImplementationDetails
{
    /// <summary>
    /// Serializable with the protected (info, context) constructor, so the exception can be
    /// marshalled across AppDomain boundaries.
    /// </summary>
    [Serializable]
    class OpenMPWithMultipleAppdomainsException : Exception
    {
        /// <summary>
        /// Just call the base constructor without parameters.
        /// </summary>
        ///
        public OpenMPWithMultipleAppdomainsException()
        { }

        /// <summary>
        /// This constructor is used to serialize or deserialize an exception.
        /// </summary>
        ///
        /// <param name="info">Serialization information.</param>
        /// <param name="context">Streaming context.</param>
        ///
        protected OpenMPWithMultipleAppdomainsException(
            SerializationInfo info,
            StreamingContext context)
            : base(info, context)
        { }
    }
}
