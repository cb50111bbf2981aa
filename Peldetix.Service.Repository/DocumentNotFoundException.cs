/*
 * The repository holds no document (or attachment, or revision) under the id that was asked for.
 */
namespace Peldetix.Service.Repository;

public class DocumentNotFoundException : Exception
{
	public DocumentNotFoundException(string message) : base(message)
	{
	}
}
