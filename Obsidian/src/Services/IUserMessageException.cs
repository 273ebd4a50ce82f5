/*
 * Marks an exception whose Message text is meant for the user.
 */
namespace Obsidian.Services
{
    public interface IUserMessageException
    {
        string Message { get; }
    }
}
