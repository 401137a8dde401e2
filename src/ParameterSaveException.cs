using System;

namespace Rendario.Applications.Perseus.Plugin.XT.Manager
{
        /// <summary>
        /// Thrown whenever we fail to save parameters
        /// </summary>
       [Serializable]
       public class ParameterSaveException : Exception
       {
            /// <summary>
            /// Keeps the underlying failure as the inner exception so callers can log the original
            /// cause.
            /// </summary>
            public ParameterSaveException(string message, Exception innerException)
                : base(message, innerException) {}
       }

}
