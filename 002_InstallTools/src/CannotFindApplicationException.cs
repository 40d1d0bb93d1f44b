/*
 * Thrown by IISModuleManager.getApplication when no site holds an application at the requested
 * path. CheckForAppInIIS catches this specific type to report absence as EXIT_FALSE rather than as
 * a general error. The constructors only forward to ModuleManagerException.
 */
using System;
using System.Runtime.Serialization;

namespace InstallTools
{
    [Serializable]
    class CannotFindApplicationException : ModuleManagerException
    {
        public CannotFindApplicationException()
        {
        }

        public CannotFindApplicationException(string message) : base(message)
        {
        }

        public CannotFindApplicationException(string message, Exception innerException) : base(message, innerException)
        {
        }

        protected CannotFindApplicationException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
        }
    }
}
