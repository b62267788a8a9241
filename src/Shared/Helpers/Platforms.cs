/*
 * Operating systems that GetPlatformName maps to server folder names.
 */
namespace ApplicationUpdater.Shared.Helpers
{
	public enum Platforms
	{
		Windows,
		Mac,
		Linux
	}
}
