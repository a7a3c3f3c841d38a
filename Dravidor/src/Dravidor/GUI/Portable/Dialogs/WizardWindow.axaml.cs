/*
 * A wizard dialog that puts every page control from a MenuBuilder into one stacked panel and
 * passes Previous, Next, Finish and page-header clicks to that builder for navigation. Setting
 * DialogResult stores the outcome and closes the window. Finish closes with true only when the
 * builder's TryFinish succeeds, and Cancel closes with false.
 */
using Avalonia;
using Avalonia.Controls;
using Dravidor.GUI.Portable;

namespace Dravidor.GUI.Portable.Dialogs
{
    public partial class WizardWindow : Window
    {
        bool _DialogResult = false;

        /// <summary>
        /// Passes zero width and height, so the size checks below leave the window at its layout
        /// size.
        /// </summary>
        public WizardWindow(AppHost host, string iconFile, params MenuEntry2[] pages)
            : this(new MenuBuilder(iconFile, pages, host, 0, 0))
        {
        }

        public WizardWindow(MenuBuilder controller)
        {
            // Must run first so pageStack and mainGrid exist before pages and the frame bar are
            // added.
            InitializeComponent();
            foreach (var page in controller.Pages)
                pageStack.Children.Add(page.Control);
            Controller = controller;
            Title = Controller.Title;
            if (controller.Width > 0)
                Width = controller.Width;
            if (controller.Height > 0)
                Height = controller.Height;
            controller.Host.AddFrameBar(this, mainGrid, 0);
        }

        public MenuBuilder Controller { get; }

        private void Prev_Clicked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Controller.MovePage(false);
        }

        private void Next_Clicked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            Controller.MovePage(true);
        }

        private void Finish_Clicked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // When TryFinish returns false, the window stays open.
            if (Controller.TryFinish())
                DialogResult = true;
        }

        private void Cancel_Clicked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
            => DialogResult = false;

        public bool DialogResult
        {
            get => _DialogResult;
            set
            {
                // Every assignment closes the window, even if the value is unchanged.
                _DialogResult = value;
                Close();
            }
        }

        private void PageHeaderClicked(object sender, Avalonia.Interactivity.RoutedEventArgs e)
        {
            // Clicks whose sender has no page as its DataContext are ignored.
            if (sender is StyledElement element && element.DataContext is MenuEntry2 page)
                Controller.GoToPage(page.Order);
        }
    }
}
