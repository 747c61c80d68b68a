/*
 * Extension helpers that fetch a localized resource by node name and key from the ResManager
 * singleton; the Window overload builds the node as assembly name dot type name.
 */
using System;
using System.Linq;
using MelroFen.Localization;
using System.Windows;

namespace PrinterTesting
{
    public static class ThemeResExt
    {
        public static object GetThemeRes(this Window win,string key)
        {
            Type type = win.GetType(); string nodeName = string.Join(".", type.Assembly.GetName().Name, type.Name);

            return ResManager.Instance.GetResource(nodeName,key);
        }

        public static object GetThemeRes(string nodeName, string key)
        {
            return ResManager.Instance.GetResource(nodeName, key);
        }
    }
}
