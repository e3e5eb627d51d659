using System.Reflection;
using System.Security.Cryptography;

namespace Utilities
{
	internal static partial class StringTable
	{
		/// <summary>
		/// The MD5 hash of the data (RsaVerifier compares its 16 bytes after the MD5 DigestInfo).
		/// </summary>
		internal static byte[] ComputeMD5(byte[] data)
		{
			using (MD5 md5 = MD5.Create())
				return md5.ComputeHash(data);
		}

		/// <summary>
		/// The cipher the callers use with 32-byte keys and 16-byte IVs: AES.
		/// </summary>
		internal static SymmetricAlgorithm CreateSymmetricAlgorithm()
		{
			return Rijndael.Create();
		}

		internal static string GetLocation(Assembly assembly)
		{
			return assembly.Location;
		}
	}
}
