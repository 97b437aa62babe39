/*
 * Decodes a zero-terminated GBK byte string from unmanaged memory into a .NET string.
 */
using System.Runtime.InteropServices;
using System.Text;

namespace Headphone.Infrastructure.SocketAnswerTool;

public static class NativeHelper
{
    // 将指向 GBK 编码的内存指针转换为 .NET 默认编码的 string
    // 假设需要知道字符串的最大长度，若无法确定长度，可以采用以 '\0' 结尾的方式读取
    public static string GBKMemoryStringToDefaultString(this IntPtr ptr, int maxLength = 4096)
    {
        if (ptr == IntPtr.Zero)
            return string.Empty;

        // 这里假设字符串以 null 结尾，查找第一个 '\0'
        int length = 0;
        // Scans at most maxLength bytes, so with no terminator in the first 4096, exactly 4096
        // bytes are decoded.
        while (length < maxLength && Marshal.ReadByte(ptr, length) != 0)
        {
            length++;
        }
        if (length == 0)
            return string.Empty;

        byte[] buffer = new byte[length];
        Marshal.Copy(ptr, buffer, 0, length);

        // 获取 GBK 编码，并使用它解码字节数组
        Encoding gbkEncoding = Encoding.GetEncoding("GBK");
        // Needs the code-page provider registered by SocketAnswerTool's static constructor, or
        // GetEncoding throws.
        return gbkEncoding.GetString(buffer);
    }
}
