using System;
using System.Windows;

namespace BrilaLix.Common
{
    public static class BrilaLixUIBinding
    {
        /// <summary>
        /// Makes property follow the brush stored under resourceKey (a dynamic resource
        /// reference), looked up through the target's tree and then the application resources.
        /// </summary>
        public static void BindColor(DependencyObject target, DependencyProperty property, string resourceKey)
        {
            if (target is FrameworkElement element)
            {
                element.SetResourceReference(property, resourceKey);
            }
            else if (target is FrameworkContentElement contentElement)
            {
                contentElement.SetResourceReference(property, resourceKey);
            }
            else
            {
                throw new ArgumentException("target must be a FrameworkElement or FrameworkContentElement", nameof(target));
            }
        }
    }
}
