/*
 * Defines the cache key template for resolved view paths, filled with the theme name and then the
 * file name.
 */
using Nop.Core.Caching;

namespace MelveVo.Plugin.Payments.SveaCheckout.Infrastructure.Cache;

public class ModelCacheEventConsumer
{
    public const string THEMES_PATH = "MelveVo.Themes_Path-{0}-{1}";
    public static CacheKey THEMES_PATH_CacheKey => new CacheKey(THEMES_PATH);
}
