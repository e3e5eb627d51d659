// Stand-in for the protector's runtime hook that constructors call. It does nothing here.
namespace Internal
{
	internal static class Monitor2
	{
		internal static void Initialize()
		{
		}
	}
}
