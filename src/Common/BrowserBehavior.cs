/*
 * Attached string property for a WebBrowser that lets bindings set the page it shows: on each
 * change the new value is rendered as HTML through NavigateToString.
 */
using System.Windows;
using System.Windows.Controls;

namespace EmailClient.Common
{
    public class BrowserBehavior
    {
        public static readonly DependencyProperty HtmlProperty =
            DependencyProperty.RegisterAttached("Html", typeof(string), typeof(BrowserBehavior), new FrameworkPropertyMetadata(OnHtmlChanged));

        [System.Windows.AttachedPropertyBrowsableForType(typeof(WebBrowser))]
        public static string GetHtml(WebBrowser d)
        {
            return (string)d.GetValue(HtmlProperty);
        }

        public static void SetHtml(WebBrowser d, string value)
        {
            d.SetValue(HtmlProperty, value);
        }
         
        static void OnHtmlChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e)
        {
            var webBrowser = dependencyObject as WebBrowser;
            // Null or empty values are replaced by a non-breaking space, so the browser still
            // navigates and the previous page is replaced.
            if (webBrowser != null)
                webBrowser.NavigateToString(((string)e.NewValue ?? "").Length == 0 ? "&nbsp;" : (string)e.NewValue);
        }
    }
}
