using System;
using System.IO;
using System.Linq;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Dravidor.Core.Tools;

namespace Dravidor.GUI.Portable.Dialogs
{
    /// <summary>
    /// Drives a wizard: its pages (MenuEntry2), the page shown, and which of Back, Next and Finish
    /// the user may press. Moving on commits the page that is left; disabled pages are skipped.
    /// </summary>
    public class MenuBuilder : NotifyPropertyChangedImpl
    {
        int _activeIndex = -1;

        public MenuBuilder(string imagePath, MenuEntry2[] pages, AppHost host, int width = 0, int height = 0)
        {
            Host = host;
            Pages = pages ?? Array.Empty<MenuEntry2>();
            Width = width;
            Height = height;
            if (!string.IsNullOrEmpty(imagePath) && (imagePath.StartsWith("avares://") || File.Exists(imagePath)))
                LargeImage = imagePath.StartsWith("avares://") ? AppHost.LoadBitmap(imagePath) : new Bitmap(imagePath);
            for (int i = 0; i < Pages.Length; i++)
            {
                Pages[i].Order = i;
                Pages[i].EnabledChanged += p => Refresh();
                Pages[i].ValidationChanged += p => Refresh();
                Pages[i].NavigationRequested += p => { if (p == ActivePage) MovePage(true); };
                if (Pages[i].Control != null)
                    Pages[i].Control.IsVisible = false;
            }
            GoToPage(Enumerable.Range(0, Pages.Length).FirstOrDefault(i => Pages[i].PageEnabled));
        }

        public AppHost Host { get; }
        public MenuEntry2[] Pages { get; }
        public int Width { get; }
        public int Height { get; }
        public IImage LargeImage { get; }
        public bool ShowBanner => LargeImage != null;

        public MenuEntry2 ActivePage => _activeIndex >= 0 && _activeIndex < Pages.Length ? Pages[_activeIndex] : null;
        public string Title => ActivePage?.Title;
        public string ErrorMessage => ActivePage?.ValidationError;

        int NextEnabledIndex(int from, int step)
        {
            for (int i = from + step; i >= 0 && i < Pages.Length; i += step)
                if (Pages[i].PageEnabled)
                    return i;
            return -1;
        }

        public bool PrevEnabled => NextEnabledIndex(_activeIndex, -1) >= 0;
        public bool NextEnabled => NextEnabledIndex(_activeIndex, 1) >= 0 && (ActivePage?.IsValid ?? false);
        public bool FinishEnabled => ActivePage != null && ActivePage.IsValid && (NextEnabledIndex(_activeIndex, 1) < 0 || ActivePage.CanCommit());
        public bool FinishIsDefault => NextEnabledIndex(_activeIndex, 1) < 0;
        public bool CancelEnabled => true;

        /// <summary>Shows the page with the given order; the pages passed over on the way are prepared as skipped.</summary>
        public void GoToPage(int index)
        {
            if (index < 0 || index >= Pages.Length || index == _activeIndex || !Pages[index].PageEnabled)
                return;
            if (ActivePage != null)
            {
                ActivePage.IsActive = false;
                if (ActivePage.Control != null)
                    ActivePage.Control.IsVisible = false;
            }
            int step = index > _activeIndex ? 1 : -1;
            if (_activeIndex >= 0)
                for (int i = _activeIndex + step; i != index; i += step)
                    Pages[i].PreparePage(DragState.FORCED_SKIP);
            _activeIndex = index;
            ActivePage.PreparePage(DragState.Dragging);
            ActivePage.IsActive = true;
            if (ActivePage.Control != null)
                ActivePage.Control.IsVisible = true;
            Refresh();
        }

        /// <summary>Commits the page shown and goes to the next enabled page, or back to the previous one.</summary>
        public void MovePage(bool forward)
        {
            int target = NextEnabledIndex(_activeIndex, forward ? 1 : -1);
            if (target < 0 || (forward && !(ActivePage?.IsValid ?? false)))
                return;
            ActivePage?.CommitPage(forward ? ToggleState2.FORWARD : ToggleState2.BACKWARD);
            GoToPage(target);
        }

        /// <summary>Commits the page shown when it is valid; true when the wizard may close.</summary>
        public bool TryFinish()
        {
            if (!FinishEnabled)
                return false;
            ActivePage.CommitPage(ToggleState2.FORWARD);
            return true;
        }

        void Refresh()
        {
            foreach (var name in new[] { nameof(Title), nameof(ErrorMessage), nameof(PrevEnabled), nameof(NextEnabled), nameof(FinishEnabled), nameof(FinishIsDefault) })
                OnPropertyChanged(name);
        }
    }
}
