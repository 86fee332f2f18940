/*
 * Repository failure raised when a requested code unit cannot be found.
 */
namespace Radius.SiriusCAD.Cloud.Common
{
    public class NotFoundException : RepositoryException
    {
        public NotFoundException(string message)
            : base(message)
        {
        }
    }
}
