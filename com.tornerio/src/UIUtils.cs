/*
 * Searches the WPF visual tree below or above an element for elements of a given type, matched by
 * exact runtime type or by Name. Downward searches walk VisualTreeHelper children depth first,
 * testing a child before its descendants and then moving to its next sibling.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace com.tornerio
{
    public class UIUtils
    {
        /// <summary>
        /// Collects every T whose runtime type is exactly typename, so subclasses are left out, and
        /// descends into every child, matched or not.
        /// </summary>
        public static List<T> GetChildObjects<T>(DependencyObject obj, Type typename) where T : FrameworkElement
        {
            DependencyObject child = null;
            List<T> childList = new List<T>();

            for (int i = 0; i <= VisualTreeHelper.GetChildrenCount(obj) - 1; i++)
            {
                child = VisualTreeHelper.GetChild(obj, i);

                if (child is T)
                {
                    if (child.GetType() == typename)
                    {
                        childList.Add((T)child);
                    }
                }

                childList.AddRange(GetChildObjects<T>(child, typename));
            }
            return childList;

        }

        /// <summary>
        /// Collects T elements whose Name equals name, but descends only into children that aren't
        /// T, so a match nested inside another T is not found.
        /// </summary>
        public static List<T> GetChildObjects<T>(DependencyObject obj, string name) where T : FrameworkElement
        {
            DependencyObject child = null;
            List<T> childList = new List<T>();
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(obj); i++)
            {
                child = VisualTreeHelper.GetChild(obj, i);
                if (child is T)
                {
                    if ((child as T).Name == name)
                    {
                        childList.Add((T)child);
                    }
                }
                else
                {
                    var tChildList = GetChildObjects<T>(child, name);
                    if (tChildList.Count > 0)
                        childList.AddRange(tChildList);
                }
            }
            return childList;

        }

        /// <summary>
        /// Returns the first T whose Name equals name, or the first T of any name when name is null
        /// or empty; null if none is found.
        /// </summary>
        public static T GetChildObject<T>(DependencyObject obj, string name) where T : FrameworkElement
        {
            DependencyObject child = null;
            T grandChild = null;

            for (int i = 0; i <= VisualTreeHelper.GetChildrenCount(obj) - 1; i++)
            {
                child = VisualTreeHelper.GetChild(obj, i);

                if (child is T)
                {
                    if (((child as T).Name == name) | (string.IsNullOrEmpty(name)))
                    {
                        return (T)child;
                    }
                }
                grandChild = GetChildObject<T>(child, name);
                if (grandChild != null)
                {
                    return grandChild;
                }
            }
            return null;

        }

        /// <summary>
        /// Walks up from obj's parent, so obj itself is never returned, and gives the nearest
        /// ancestor T with that name, or of any name when name is null or empty; null once the root
        /// is passed.
        /// </summary>
        public static T GetParentObject<T>(DependencyObject obj, string name) where T : FrameworkElement
        {
            DependencyObject parent = VisualTreeHelper.GetParent(obj);

            while (parent != null)
            {
                if ((parent is T))
                {
                    if (((parent as T).Name == name) | (string.IsNullOrEmpty(name)))
                    {
                        return (T)parent;
                    }
                }
                parent = VisualTreeHelper.GetParent(parent);
            }
            return null;

        }
    }
}
