/*
 * Hands the arguments to the driver and returns its exit code.
 */
using Unity.IL2CPP.Common;

namespace AlreTro
{
	public class Program
	{
		public static int Main(string[] args)
		{
			var driver = new UnityDriver(args);

			return driver.RunDriver();
		}
	}
}
