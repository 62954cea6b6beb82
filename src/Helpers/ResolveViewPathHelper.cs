/*
 * Resolves the path of a Razor view for the current working theme, adding the .cshtml extension
 * when needed and then probing four locations in order. The chosen path is cached per theme and
 * file name in the static cache, so the file system is probed only when no cached entry exists.
 */
using System.Threading.Tasks;
using MelveVo.Plugin.Payments.SveaCheckout.Infrastructure.Cache;
using Nop.Core.Caching;
using Nop.Core.Infrastructure;
using Nop.Services.Themes;

namespace MelveVo.Plugin.Payments.SveaCheckout.Helpers;

public class ResolveViewPathHelper
{
    public static async Task<string> GetViewPathAsync(string viewname)
    {
        if (!viewname.EndsWith(".cshtml", System.StringComparison.InvariantCultureIgnoreCase))
        {
            viewname += ".cshtml";
        }
        return await GetThemesPathAsync(viewname);
    }

    public static async Task<string> GetThemesPathAsync(string file)
    {
        string currentThemeName = await EngineContext.Current.Resolve<IThemeContext>().GetWorkingThemeNameAsync();
        IStaticCacheManager cacheManager = EngineContext.Current.Resolve<IStaticCacheManager>();
        // The key combines the working theme name and the file name, so each theme gets its own
        // entry for the same view.
        CacheKey key = cacheManager.PrepareKeyForDefaultCache(ModelCacheEventConsumer.THEMES_PATH_CacheKey, currentThemeName, file);
        return await cacheManager.GetAsync(key, () =>
        {
            INopFileProvider fileProvider = EngineContext.Current.Resolve<INopFileProvider>();
            string specificPath = "/Themes/" + currentThemeName + "/Views/" + file;
            if (!fileProvider.FileExists(fileProvider.MapPath(specificPath)))
            {
                specificPath = "/Views/" + file;
                if (!fileProvider.FileExists(fileProvider.MapPath(specificPath)))
                {
                    specificPath = PluginLog.Folder + "/Themes/" + currentThemeName + "/Views/" + file;
                    if (!fileProvider.FileExists(fileProvider.MapPath(specificPath)))
                    {
                        // This last fallback is returned without an existence check and is cached
                        // like a path that was found.
                        specificPath = PluginLog.Folder + "/Views/" + file;
                    }
                }
            }
            return specificPath;
        });
    }
}
