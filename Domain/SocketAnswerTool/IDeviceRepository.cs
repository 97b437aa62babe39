/*
 * Reads and writes Device rows, either one matching a predicate or the sets returned by
 * GetDevicesToday and GetDevicesWithinLastHour.
 */
using System.Linq.Expressions;

namespace Headphone.Domain.SocketAnswerTool;

public interface IDeviceRepository
{
    Task<Device?> FindOneAsync(Expression<Func<Device, bool>> predicate);
    Task<Device> CreateAsync(Device entity);
    Task<Device> UpdateAsync(Device entity);
    Task<IEnumerable<Device>?> GetDevicesToday();
    Task<IEnumerable<Device>?> GetDevicesWithinLastHour();
}
