using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Media;

namespace VallaTix.Helpers
{
    /// <summary>
    /// Walks the visual tree (<see cref="VisualTreeHelper"/>): ancestors, descendants
    /// breadth-first, and descendants by <c>x:Name</c>.
    /// </summary>
    public static class VisualExtensions
    {
        /// <summary>The nearest visual ancestor of type <typeparamref name="T"/>, or null.</summary>
        public static T? FindAncestor<T>(this DependencyObject element) where T : DependencyObject
        {
            var current = element == null ? null : VisualTreeHelper.GetParent(element);
            while (current != null)
            {
                if (current is T match) return match;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        /// <summary>True when <paramref name="container"/> is a visual ancestor of the element (or the element itself).</summary>
        public static bool IsDescendantOf(this DependencyObject element, DependencyObject container)
        {
            if (element == null || container == null) return false;
            for (var current = element; current != null; current = VisualTreeHelper.GetParent(current))
            {
                if (ReferenceEquals(current, container)) return true;
            }
            return false;
        }

        /// <summary>Every visual descendant, nearest levels first; the element itself is not included.</summary>
        public static IEnumerable<DependencyObject> FindDescendants(this DependencyObject element)
        {
            if (element == null) yield break;
            var pending = new Queue<DependencyObject>();
            pending.Enqueue(element);
            while (pending.Count > 0)
            {
                var parent = pending.Dequeue();
                int count;
                try { count = VisualTreeHelper.GetChildrenCount(parent); }
                catch { continue; }
                for (int i = 0; i < count; i++)
                {
                    var child = VisualTreeHelper.GetChild(parent, i);
                    if (child == null) continue;
                    yield return child;
                    pending.Enqueue(child);
                }
            }
        }

        /// <summary>Every visual descendant of type <typeparamref name="T"/>, nearest levels first.</summary>
        public static IEnumerable<T> FindDescendants<T>(this DependencyObject element) where T : DependencyObject
            => element.FindDescendants().OfType<T>();

        /// <summary>The nearest visual descendant whose <see cref="FrameworkElement.Name"/> is <paramref name="name"/>, or null.</summary>
        public static FrameworkElement? FindDescendantByName(this DependencyObject element, string name)
        {
            if (element == null || string.IsNullOrEmpty(name)) return null;
            return element.FindDescendants<FrameworkElement>()
                .FirstOrDefault(fe => string.Equals(fe.Name, name, StringComparison.Ordinal));
        }
    }
}
