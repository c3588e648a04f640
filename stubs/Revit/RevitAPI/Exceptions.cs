// Stand-in for Autodesk Revit's API (RevitAPI.dll); see stubs/Revit.
using System;

namespace Autodesk.Revit.Exceptions
{
    [Serializable]
    public partial class ApplicationException : System.ApplicationException
    {
        public ApplicationException() { }
        public ApplicationException(string message) : base(message) { }
        public ApplicationException(string message, Exception innerException) : base(message, innerException) { }
    }

    [Serializable]
    public partial class InvalidOperationException : ApplicationException
    {
        public InvalidOperationException() { }
        public InvalidOperationException(string message) : base(message) { }
    }

    [Serializable]
    public partial class InvalidObjectException : InvalidOperationException
    {
        public InvalidObjectException(string message) : base(message) { }
    }

    [Serializable]
    public partial class ModificationOutsideTransactionException : InvalidOperationException
    {
        public ModificationOutsideTransactionException(string message) : base(message) { }
    }

    [Serializable]
    public partial class ModificationForbiddenException : InvalidOperationException
    {
        public ModificationForbiddenException(string message) : base(message) { }
    }

    [Serializable]
    public partial class ArgumentException : ApplicationException
    {
        public ArgumentException() { }
        public ArgumentException(string message) : base(message) { }
        public ArgumentException(string message, string paramName) : base(message) { ParamName = paramName; }
        public string ParamName { get; }
    }

    [Serializable]
    public partial class ArgumentNullException : ArgumentException
    {
        public ArgumentNullException(string paramName) : base("The input argument \"" + paramName + "\" of function is null.", paramName) { }
    }

    [Serializable]
    public partial class ArgumentOutOfRangeException : ArgumentException
    {
        public ArgumentOutOfRangeException(string paramName, string message) : base(message, paramName) { }
    }

    [Serializable]
    public partial class ArgumentsInconsistentException : ArgumentException
    {
        public ArgumentsInconsistentException(string message) : base(message) { }
    }

    [Serializable]
    public partial class OperationCanceledException : ApplicationException
    {
        public OperationCanceledException() : base("The user aborted the pick operation.") { }
        public OperationCanceledException(string message) : base(message) { }
    }

    [Serializable]
    public partial class IOException : ApplicationException
    {
        public IOException(string message) : base(message) { }
    }

    [Serializable]
    public partial class FileAccessException : IOException
    {
        public FileAccessException(string message) : base(message) { }
    }

    [Serializable]
    public partial class FileNotFoundException : FileAccessException
    {
        public FileNotFoundException(string message) : base(message) { }
    }

    [Serializable]
    public partial class DirectoryNotFoundException : IOException
    {
        public DirectoryNotFoundException(string message) : base(message) { }
    }

    [Serializable]
    public partial class FileArgumentAlreadyExistsException : ArgumentException
    {
        public FileArgumentAlreadyExistsException(string message) : base(message) { }
    }

    [Serializable]
    public partial class CorruptModelException : ApplicationException
    {
        public CorruptModelException(string message) : base(message) { }
    }
}
