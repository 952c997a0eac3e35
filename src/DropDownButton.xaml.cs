/*
 * A toggle button that opens and closes an attached Popup below itself. Its checked state follows
 * the popup's IsOpen. Clicking toggles the popup, a left-button release inside the popup closes
 * it, and the mouse leaving the button closes it too.
 */
using System.Windows;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;

namespace EmailClient
{
    public class DropDownButton : ToggleButton
    {
        public static readonly DependencyProperty DropDownProperty =
            DependencyProperty.Register("DropDown", typeof(Popup), typeof(DropDownButton),
            new UIPropertyMetadata(null));

        private bool _isregistered;

        public DropDownButton()
        {
            // The path is resolved against this button, so IsChecked follows DropDown.IsOpen
            // whenever the popup is assigned, opened or closed.
            Binding sourceName = new Binding("DropDown.IsOpen");
            sourceName.Source = this;
            this.SetBinding(IsCheckedProperty, sourceName);
        }
        
        public Popup DropDown
        {
            get { return (Popup)this.GetValue(DropDownProperty); }
            set { this.SetValue(DropDownProperty, value); }
        }

        /// <summary>
        /// Does not call the base click, so the toggle state changes only through the IsOpen
        /// binding; nothing happens while DropDown is null.
        /// </summary>
        protected override void OnClick()
        {
            if (DropDown != null)
            {
                if (DropDown.IsOpen)
                {
                    DropDown.IsOpen = false;
                }
                else
                {
                    DropDown.PlacementTarget = this;
                    // A Tag of "right" keeps the popup's own width; any other Tag stretches the
                    // popup to the button's current width.
                    if (DropDown.Tag!=null && ((string)DropDown.Tag) == "right")
                    {
                        DropDown.Placement = PlacementMode.Bottom;
                    }
                    else
                    {
                        DropDown.Width = ActualWidth;
                        DropDown.Placement = PlacementMode.Bottom;
                    }

                    DropDown.IsOpen = true;
                   
                    if (!_isregistered)
                    {
                        DropDown.PreviewMouseLeftButtonUp += DropDown_PreviewMouseLeftButtonUp;
                        _isregistered = true;
                    }
                }

            }
        }

        void  DropDown_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            DropDown.IsOpen = false;
        }

        protected override void OnMouseLeave(MouseEventArgs e)
        {
            base.OnMouseLeave(e);
            if (DropDown != null)
            {
                DropDown.IsOpen = false;

            }
        }
    }
}
