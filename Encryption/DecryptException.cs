using System;

namespace Encryption.Exceptions
{
    /// <summary>Thrown when data does not decrypt with the key given.</summary>
    public class DecryptException : Exception
    {
        public DecryptException(string message, Exception innerException = null) : base(message, innerException) { }
    }
}
