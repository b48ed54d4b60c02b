/*
 * Builds the main window by binding a new view model, appending the assembly version to the title,
 * and adding an About AboutWindow's content grid as an extra tab. The first time that grid loads,
 * its button is removed and its text styling adjusted. A flag keeps that setup from running twice,
 * since Loaded can fire more than once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Policy;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Utilities;
using Utilities.Windows;

namespace IoTToolkit.DRARELOR
{
    /// <summary>
    /// IoTToolkitWindow.xaml 的交互逻辑
    /// </summary>
    public partial class IoTToolkitWindow : Window
    {
        public IoTToolkitVM ViewModel { get; set; }
        private bool aboutWindowInitialized = false;
        public IoTToolkitWindow()
        {
            InitializeComponent();
            ViewModel = new IoTToolkitVM();
            DataContext = ViewModel;
            ViewModel.View = this;
            Title += " " + Assembly.GetExecutingAssembly().GetName().Version.ToString();
            AboutWindow window = new AboutWindow();
            window.ViewModel = new CommonViewModel();
            // The grid is taken before Close so the About content can live in a tab.
            Grid grid = (Grid)window.Content;
            window.Close();

            grid.Loaded += AboutWindow_Loaded;

            // Bindings inside the grid resolve against the AboutWindow instance.
            grid.DataContext = window;
            tabControl.Items.Add(new TabItem() { Header = "关于", Content = grid });
        }

        private void AboutWindow_Loaded(object sender, RoutedEventArgs e)
        {
            Grid grid = (Grid)sender;
            if (aboutWindowInitialized == true)
                return;
            aboutWindowInitialized = true;
            grid.Children.Remove(WindowUtility.FindVisualChild<Button>(grid));

            WindowUtility.FindVisualChild<TabControl>(grid).Foreground = Brushes.Black;
            // Based on the current TextBox style, so these setters extend it rather than replace
            // it.
            Style style = new Style(typeof(TextBox), (Style)FindResource(typeof(TextBox)));
            style.Setters.Add(new Setter(VerticalAlignmentProperty, VerticalAlignment.Stretch));
            style.Setters.Add(new Setter(VerticalContentAlignmentProperty, VerticalAlignment.Top));
            grid.Resources.Add(typeof(TextBox), style);
        }

        private void GlobalBlockDetectionBT_Click(object sender, RoutedEventArgs e)
        {
            // The caption doubles as state, so the initial label must match the initial
            // BlockDisable.
            if ((sender as Button).Content.ToString() == "关闭全局堵包检测")
                (sender as Button).Content = "开启全局堵包检测";
            else
                (sender as Button).Content = "关闭全局堵包检测";
            ViewModel.BlockDisable = !ViewModel.BlockDisable;
        }

    }
}
