/*
 * Base of the repository failures; the two-argument constructor keeps the underlying cause as
 * InnerException.
 */
using System;

namespace Radius.SiriusCAD.Cloud.Common
{
    public class RepositoryException : Exception
    {
        public RepositoryException(string message)
            : base(message)
        {
        }
        public RepositoryException(string message, Exception inner)
            : base(message, inner)
        {
        }
    }
}
