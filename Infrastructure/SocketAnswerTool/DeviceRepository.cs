/*
 * Reads Device rows through the shared repository base and filters them on updated_at against the
 * local clock.
 */
using Headphone.Domain.SocketAnswerTool;
using Matrix.Data.EntityFrameworkCore;

namespace Headphone.Infrastructure.SocketAnswerTool;
public class DeviceRepository : RepositoryBase<Device>, IDeviceRepository
{
    public DeviceRepository(HeadphoneSqliteDbContext dbContext) : base(dbContext)
    {
    }


    /// <summary>
    /// DateTime.Today is local midnight, so a call at 09:15 returns rows updated since 00:00 that
    /// day; a null result stays null.
    /// </summary>
    public async Task<IEnumerable<Device>?> GetDevicesToday()
    {
        var entities = await FindManyAsync(entity => entity.updated_at >= DateTime.Today); // 取今天日期

        return entities?.ToList();
    }

    /// <summary>
    /// A call at 14:30 sets the cutoff to 13:30, computed once before the query runs.
    /// </summary>
    public async Task<IEnumerable<Device>?> GetDevicesWithinLastHour()
    {
        // 计算一小时前的时间
        var threshold = DateTime.Now.AddHours(-1);

        // 查询数据库中 updated_at 在 (1 小时前, 当前时间] 范围内的记录
        var entities = await FindManyAsync(entity => entity.updated_at >= threshold); // 使用 >= 确保包含刚刚一小时前

        return entities?.ToList();
    }
}
