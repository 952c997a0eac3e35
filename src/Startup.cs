/*
 * Starts the WPF application through a single-instance wrapper and sets the default UI language to
 * the user's culture.
 */
using System;
using System.Globalization;
using System.Windows;
using Microsoft.VisualBasic.ApplicationServices;

namespace EmailClient
{
    public class Startup
    {
        [STAThreadAttribute]
        public static void Main(string[] args)
        {
            var wrapper = new SingleInstanceApplicationWrapper();

            wrapper.Run(args);


        }
    }

    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(System.Windows.StartupEventArgs e)
        {


            // Makes every element default to the current culture's IETF tag, so bindings format
            // dates and numbers by user settings; it must run before any window is created.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                 typeof(FrameworkElement),
              new FrameworkPropertyMetadata(
                (System.Windows.Markup.XmlLanguage.GetLanguage(System.Globalization.CultureInfo.CurrentCulture.IetfLanguageTag))));

            base.OnStartup(e);


        }
    }
}
