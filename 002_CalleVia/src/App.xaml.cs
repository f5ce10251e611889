/*
 * Starts the WPF application as a single instance: ensures two data directories exist, shows a
 * splash screen, then builds and runs the App, logging and showing any startup failure.
 */
using System;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using AsyncLogging;
using Options;
using ResourceStrings;
using TestConfigLoader;

namespace CalleVia
{
	public class App : Application, IComponentConnector
	{
		private bool contentLoaded;

		private void Application_Startup(object sender, StartupEventArgs e)
		{
		}

		[STAThread]
		public static void Main()
		{
			bool createdNew;
			// Only the first process to create this named mutex gets createdNew true; later instances
			// exit without doing anything.
			using (Mutex mutex = new Mutex(true, StringTable.GetString(6140), out createdNew))
			{
				if (createdNew)
				{
					try
					{
						// Both data roots exist before the splash screen or any window is created.
						if (!Directory.Exists(ConfigLoader.GetSecondaryDataRoot()))
						{
							Directory.CreateDirectory(ConfigLoader.GetSecondaryDataRoot());
						}
						if (!Directory.Exists(ConfigLoader.GetCommonDataRoot()))
						{
							Directory.CreateDirectory(ConfigLoader.GetCommonDataRoot());
						}
						SplashScreen splashScreen = new SplashScreen(Assembly.GetExecutingAssembly(), StringTable.GetString(6238));
						splashScreen.Show(true);
						App app = new App();
						// Floating-point state is reset before XAML loading and the message loop
						// begin.
						FloatingPointReset.Action();
						app.InitializeComponent();
						app.Run();
					}
					catch (Exception ex)
					{
						AsyncLogger.GetInstance().Log(StringTable.GetString(6274), OptionState.None, ex);
						// The message becomes the box text, and the inner exception's text, or an
						// empty string, becomes its title.
						MessageBox.Show(ex.Message, ex.InnerException != null ? ex.InnerException.ToString() : string.Empty, MessageBoxButton.OK, MessageBoxImage.Hand);
					}
					mutex.Close();
				}
			}
		}

		/// <summary>
		/// Startup and StartupUri are set on every call, but the XAML resource loads only once
		/// because contentLoaded is set first.
		/// </summary>
		public void InitializeComponent()
		{
			base.Startup += this.Application_Startup;
			base.StartupUri = new Uri(StringTable.GetString(6318), UriKind.Relative);
			if (this.contentLoaded)
			{
				return;
			}
			this.contentLoaded = true;
			Uri resourceLocator = new Uri(StringTable.GetString(6352), UriKind.Relative);
			Application.LoadComponent(this, resourceLocator);
		}

		void IComponentConnector.Connect(int connectionId, object target)
		{
			this.contentLoaded = true;
		}
	}
}
