using System;
using System.Threading.Tasks;

namespace Obsidian.Services
{
	/// <summary>
	/// The task helpers the code calls through TaskEx, forwarded to Task.
	/// </summary>
	public static class TaskEx
	{
		public static Task Delay(int millisecondsDelay)
		{
			return Task.Delay(millisecondsDelay);
		}

		public static Task Delay(TimeSpan delay)
		{
			return Task.Delay(delay);
		}

		public static Task<Task> WhenAny(params Task[] tasks)
		{
			return Task.WhenAny(tasks);
		}

		public static Task WhenAll(params Task[] tasks)
		{
			return Task.WhenAll(tasks);
		}

		public static Task<TResult> FromResult<TResult>(TResult result)
		{
			return Task.FromResult(result);
		}
	}
}
