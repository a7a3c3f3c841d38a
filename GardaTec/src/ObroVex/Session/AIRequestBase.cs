/*
 * Request base class that declares no members.
 */
namespace ObroVex.Session
{
	public class AIRequestBase
	{
	}
}
