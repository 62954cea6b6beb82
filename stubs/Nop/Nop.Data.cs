// Stand-in for nopCommerce: Nop.Data (the plug-in imports these namespaces; it calls nothing in them).
using Nop.Core;

namespace Nop.Data
{
    public partial interface IRepository<TEntity> where TEntity : BaseEntity
    {
    }
}

namespace Nop.Data.Extensions
{
    public static partial class AsyncIQueryableExtensions
    {
    }
}

namespace Nop.Data.Migrations
{
    public partial interface IMigrationManager
    {
    }
}
