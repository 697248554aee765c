/*
 * Provides lazy, depth-first, pre-order enumeration of visual-tree descendants filtered by type,
 * plus a variant that also yields the root.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace Fast.Wpf;

/// <summary>Visual-tree helpers shared by Fast.Wpf chrome sizers.</summary>
internal static class VisualTree
{
    /// <summary>
    /// Each child is yielded before its own subtree is walked; each level of depth adds one nested
    /// iterator.
    /// </summary>
    public static IEnumerable<T> Descendants<T>(DependencyObject root) where T : DependencyObject
    {
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var child = VisualTreeHelper.GetChild(root, i);
            if (child is T typed)
                yield return typed;

            foreach (var nested in Descendants<T>(child))
                yield return nested;
        }
    }

    public static IEnumerable<T> SelfAndDescendants<T>(DependencyObject root) where T : DependencyObject
    {
        if (root is T typed)
            yield return typed;
        // VisualTreeHelper accepts only Visual or Visual3D, so for other roots only the root
        // itself is considered.
        if (root is not Visual and not Visual3D)
            yield break;

        foreach (var nested in Descendants<T>(root))
            yield return nested;
    }
}
