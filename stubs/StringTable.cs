// Stand-in for the protector's string table, which this build does not carry. Entry n comes back as
// the opaque token "_" + n + "_0", made from the index alone: no table is read and nothing is
// decoded. Paths, codes and keys built from entries are therefore tokens too.
namespace Utilities
{
	internal static partial class StringTable
	{
		internal static string GetString(int index)
		{
			return "_" + index + "_0";
		}
	}
}
