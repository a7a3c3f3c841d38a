/*
 * Hosts arbitrary inner content in a bar and, when its close handler runs, only notifies the owner
 * through CloseRequested, leaving the actual closing to subscribers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using System;

namespace Dravidor.GUI.Portable.Controls.Basic
{
    /// <summary>
    /// Interaction logic for BarWithCloseButton
    /// </summary>
    public partial class BarWithCloseButton : UserControl
    {
        public BarWithCloseButton()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Registered as a styled property so InnerContent can be bound or styled; its default is
        /// null.
        /// </summary>
        public static readonly StyledProperty<object> InnerContentProperty = AvaloniaProperty.Register<BarWithCloseButton, object>
            ("InnerContent");

        public object InnerContent
        {
            get { return GetValue(InnerContentProperty); }
            set { SetValue(InnerContentProperty, value); }
        }

        public event EventHandler CloseRequested;

        void Close_Click(object sender, RoutedEventArgs e)
        {
            // With no subscribers the null-conditional call does nothing.
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }
    }
}
