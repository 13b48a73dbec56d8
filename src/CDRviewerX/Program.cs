/*
 * Starts the WPF application: Launch creates the App, points its startup URI at MainWindow.xaml
 * and runs it, while OnStartup keeps a single command-line argument in Properties under
 * "ArgFilePath".
 */
namespace CDRviewerX
{
    using System.Windows;

    public sealed class App : Application
    {
        public App()
        {
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            string[] args = e.Args;
            // Only exactly one argument is stored; with none or several, the property stays unset.
            if (args.Length == 1)
            { 
                Properties["ArgFilePath"] = args[0];
            }            
        }

        [System.Diagnostics.DebuggerNonUserCode()]
        public void InitializeComponent()
        {
            StartupUri = new System.Uri("MainWindow.xaml", System.UriKind.Relative);
        }

        [System.STAThread]
        [System.Diagnostics.DebuggerNonUserCode()]
        public static void Launch()
        {
            App app = new App();
            app.InitializeComponent();
            app.Run();
        }
    }
}
