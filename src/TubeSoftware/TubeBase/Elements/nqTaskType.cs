/*
 * Declares a task type enum whose only member is ttDefault.
 */
namespace TubeBase
{
	public enum nqTaskType
	{
		ttDefault
	}
}
