/*
 * Base type for module-manager errors, from which CannotFindApplicationException derives. The
 * constructors only forward to Exception; the protected one supports serialization.
 */
using System;
using System.Runtime.Serialization;

namespace InstallTools {
    [Serializable]
    internal class ModuleManagerException : Exception {
        public ModuleManagerException() {
        }

        public ModuleManagerException(string message) : base(message) {
        }

        public ModuleManagerException(string message, Exception innerException) : base(message, innerException) {
        }

        protected ModuleManagerException(SerializationInfo info, StreamingContext context) : base(info, context) {
        }
    }
}
