// Stand-in for DotCMIS (not served): the exceptions that the client throws.
namespace DotCMIS.Exceptions
{
    using System;

    public class CmisBaseException : Exception
    {
        public CmisBaseException(string message) : base(message)
        {
            ErrorContent = message;
        }

        // What the server answered; this local server answers with the message itself.
        public string ErrorContent { get; protected set; }
    }

    public class CmisConnectionException : CmisBaseException
    {
        public CmisConnectionException(string message) : base(message) { }
    }

    public class CmisPermissionDeniedException : CmisBaseException
    {
        public CmisPermissionDeniedException(string message) : base(message) { }
    }

    public class CmisObjectNotFoundException : CmisBaseException
    {
        public CmisObjectNotFoundException(string message) : base(message) { }
    }

    public class CmisInvalidArgumentException : CmisBaseException
    {
        public CmisInvalidArgumentException(string message) : base(message) { }
    }

    public class CmisConstraintException : CmisBaseException
    {
        public CmisConstraintException(string message) : base(message) { }
    }

    public class CmisContentAlreadyExistsException : CmisBaseException
    {
        public CmisContentAlreadyExistsException(string message) : base(message) { }
    }
}
