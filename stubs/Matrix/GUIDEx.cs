// Stand-in for the maker's shared library Matrix.Sugar (not served by any registry): a stable hash of
// a string, used as a cache file name.
using System.Security.Cryptography;
using System.Text;

namespace Matrix.Sugar;

public static class GUIDEx
{
    public static string ToHash(string value)
    {
        return Convert.ToHexString(MD5.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
    }
}
