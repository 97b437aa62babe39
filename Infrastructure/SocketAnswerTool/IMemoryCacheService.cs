/*
 * Declares string-keyed cache operations: typed get and set, removal, existence checks and
 * clearing.
 */
namespace Headphone.Infrastructure.SocketAnswerTool;

// 缓存传入设备信息
public interface IMemoryCacheService
{
    T? Get<T>(string key);
    void Set<T>(string key, T value);
    void Remove(string key);
    bool Exists(string key);
    void ClearAll();
}
