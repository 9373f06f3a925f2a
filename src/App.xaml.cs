/*
 * Shows a splash screen when the application is built, then at startup sorts command-line
 * arguments: slash-prefixed ones are switches, of which only tmp does anything, and the rest are
 * kept in order as file names.
 */
using System;
using System.Collections.Generic;
using System.Windows;

namespace CharTracker {
	/// <summary>
	/// Interaction logic for App.xaml
	/// </summary>
	public partial class App : Application {
		public SplashScreen splashScreen;

		List<String> m_startupFilenames;
		Boolean m_startupFilenamesAreTemp;

		public List<String> StartupFilenames { get { return m_startupFilenames; } }
		public Boolean StartupFilenamesAreTemp { get { return m_startupFilenamesAreTemp; } }

		App() : base() {
			splashScreen = new SplashScreen("images/DDI_CB splash Tracker.png");
			// Passing false turns off auto-close, so the splash stays up until code holding this
			// public field closes it.
			splashScreen.Show(false);

			m_startupFilenames = new List<String>();
		}

		void App_Startup(object sender, StartupEventArgs e) {
			foreach ( String arg in e.Args ) {
				if ( arg[0] == '/' ) {
					switch ( arg.Substring(1) ) {
						case "tmp":
							m_startupFilenamesAreTemp = true;
							break;
					}
				} else {
					m_startupFilenames.Add(arg);
				}
			}
		}
	}
}
