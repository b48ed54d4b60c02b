// Stand-in for the maker's Utilities library (not served here): the about window and a visual tree search.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Utilities.Windows
{
    /// <summary>
    /// Shows the program's name and version; lets go of its Grid when closed, so another window can show it
    /// </summary>
    public class AboutWindow : Window
    {
        public CommonViewModel ViewModel { get; set; }

        public AboutWindow()
        {
            var name = Assembly.GetEntryAssembly().GetName();
            var close = new Button { Content = "关闭", HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Top };
            close.Click += (sender, e) => Close();
            var tabs = new TabControl();
            tabs.Items.Add(new TabItem { Header = "关于", Content = new TextBox { IsReadOnly = true, Text = $"{name.Name} {name.Version}" } });
            Title = "关于";
            Content = new Grid { Children = { tabs, close } };
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            Content = null;
        }
    }

    public static class WindowUtility
    {
        /// <summary>
        /// The nearest visual descendant of type T, or null
        /// </summary>
        public static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            var queue = new Queue<DependencyObject>(new[] { parent });
            while (queue.Count > 0)
            {
                var current = queue.Dequeue();
                for (int i = 0; i < VisualTreeHelper.GetChildrenCount(current); i++)
                {
                    var child = VisualTreeHelper.GetChild(current, i);
                    if (child is T found)
                        return found;
                    queue.Enqueue(child);
                }
            }
            return null;
        }
    }
}
