/*
 * Lets callers fetch an untyped resource object by node name, key and theme.
 */
using System;

namespace MelroFen.Localization
{
    public interface IResourceProvider
    {
        /// <summary>
        /// 获取指定的资源
        /// </summary>
        Object GetResource(string nodeName,string key, ThemeInfo theme);
    }
}
