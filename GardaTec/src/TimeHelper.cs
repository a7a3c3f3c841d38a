using System;

public static class TimeHelper
{
	/// <summary>True once more than the given number of milliseconds have passed since the time.</summary>
	public static bool WasTimeoutExceeded(DateTime since, int milliseconds) => (DateTime.Now - since).TotalMilliseconds > milliseconds;
}
