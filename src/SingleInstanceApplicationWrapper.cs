using System;
using Microsoft.VisualBasic.ApplicationServices;

namespace EmailClient
{
    /// <summary>
    /// Keeps the program to one instance: the first start runs App, and a later start brings the
    /// running main window to the front instead.
    /// </summary>
    public class SingleInstanceApplicationWrapper : WindowsFormsApplicationBase
    {
        private App app;

        public SingleInstanceApplicationWrapper()
        {
            IsSingleInstance = true;
        }

        protected override bool OnStartup(Microsoft.VisualBasic.ApplicationServices.StartupEventArgs e)
        {
            // App.xaml's StartupUri opens MainWindow.
            app = new App();
            app.InitializeComponent();
            app.Run();
            return false;
        }

        protected override void OnStartupNextInstance(StartupNextInstanceEventArgs e)
        {
            // MainWindow may only be read on the application's own thread.
            app.Dispatcher.BeginInvoke(new Action(() => ((MainWindow)app.MainWindow).BringToFront()));
        }
    }
}
