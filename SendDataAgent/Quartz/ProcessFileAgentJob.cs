/*
 * Declares an empty class with no members.
 */
namespace SendDataAgent.Quartz
{
    public class ProcessFileAgentJob
    {
    }
}
