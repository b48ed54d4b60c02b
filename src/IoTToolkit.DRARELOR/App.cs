/*
 * Sets up global error reporting when the application is built: a command failure is logged under
 * the command's name and shown as a warning, and an unhandled UI-thread exception is logged and
 * shown as an error. It also adds the toolkit's resources to the enum converter's resource lookup.
 */
using System;
using System.Windows;
using Utilities;
using Utilities.Windows;

namespace IoTToolkit.DRARELOR
{
	/// <summary>
	/// App.xaml 的交互逻辑
	/// </summary>
	public partial class App
	{
		public App()
		{
			SimpleCommand.CommandUnhandledException += SimpleCommand_CommandUnhandledException;
			DispatcherUnhandledException += App_DispatcherUnhandledException;
			((Utilities.Model.CascadingResourceManager)Utilities.Converters.EnumStringConverter.Default.ResourceManager).Add(IoTToolkit.Properties.Resources.ResourceManager);
		}

		private void App_DispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
		{
			LogHelper.Exception(nameof(App_DispatcherUnhandledException), e.Exception);
			// Handled stays false, so once the box closes WPF still treats the exception as
			// unhandled and the process ends, as the message says.
			HandyControl.Controls.MessageBox.Show(MainWindow, $"发生意外错误，程序即将退出：{e.Exception}", "警告", MessageBoxButton.OK, MessageBoxImage.Error);
		}

		private void SimpleCommand_CommandUnhandledException(object sender, UnhandledExceptionEventArgs e)
		{
			// The command's Name labels both the log entry and the shown message.
			LogHelper.Exception(((SimpleCommand)sender).Name, (Exception)e.ExceptionObject);
			HandyControl.Controls.MessageBox.Show(MainWindow, ((SimpleCommand)sender).Name + "失败：" + ((Exception)e.ExceptionObject).Message, "注意", MessageBoxButton.OK, MessageBoxImage.Warning);
		}
	}
}
