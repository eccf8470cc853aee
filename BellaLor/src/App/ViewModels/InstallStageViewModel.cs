/*
 * Describes one installation stage for display, turning its done and current flags into a
 * background brush, text brush and padding taken from application resources.
 */
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace BellaLor.App.ViewModels
{
    public sealed class InstallStageViewModel
    {
        public InstallStageViewModel(string name, bool done, bool current)
        {
            Name = name;
            Done = done;
            IsCurrent = current;
        }

        public string Name { get; }
        public bool Done { get; }
        public bool HasNext { get; set; }
        private bool IsCurrent { get; }

        public Brush Background
        {
            get
            {
                // Only the current stage gets a tinted background; other stages stay transparent
                // and differ only by text colour.
                if (!IsCurrent) return Brushes.Transparent;

                // TryFindResource yields null for a missing key, so the fallback keeps the
                // background transparent instead of failing.
                return (Brush)(Application.Current.TryFindResource(
                    Done ? "SuccessBgBrush" : "MutedBgBrush")
                    ?? Brushes.Transparent);
            }
        }

        public Brush Foreground
        {
            get
            {
                return (Brush)(Application.Current.TryFindResource(
                    Done ? "SuccessBrush" : "MutedTextBrush")
                    ?? Brushes.Gray);
            }
        }

        public Thickness Padding
        {
            get
            {
                if (!IsCurrent) return new Thickness(0);
                // Only the current stage is padded, giving its tinted background room around the
                // name.
                return new Thickness(8, 2, 8, 2);
            }
        }
    }
}
