/*
 * Defines a serializable exception whose constructors pass everything straight to
 * System.Exception.
 */
using System;

namespace b
{
    /// <summary>
    /// Inside namespace b this name hides System.Exception, so the base type and parameters are
    /// fully qualified.
    /// </summary>
    [Serializable]
    class Exception : System.Exception
    {
        protected Exception(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context) : base(info, context) { }
        public Exception(string message, System.Exception innerException) : base(message, innerException) { }
        public Exception(string message) : base(message) { }
    }
}
