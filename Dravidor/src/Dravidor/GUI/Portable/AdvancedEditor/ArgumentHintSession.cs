using System;
using System.Collections.Generic;
using System.Linq;
using Dravidor.Core.Text;
using Dravidor.Core.Tools;

namespace Dravidor.GUI.Portable.AdvancedEditor
{
    /// <summary>
    /// The argument hint of a call being typed: the signature lines shown for it, each a run of
    /// coloured text. The editor shows it through ShowArgumentHint.
    /// </summary>
    public class ArgumentHintSession : NotifyPropertyChangedImpl
    {
        private ColoredTextBlockCollection[] _CurrentHint;

        public ArgumentHintSession(IEnumerable<ColoredTextBlockCollection> hint)
        {
            _CurrentHint = hint?.ToArray() ?? Array.Empty<ColoredTextBlockCollection>();
        }

        /// <summary>One entry for each line of the hint.</summary>
        public ColoredTextBlockCollection[] CurrentHint
        {
            get => _CurrentHint;
            set
            {
                _CurrentHint = value ?? Array.Empty<ColoredTextBlockCollection>();
                OnPropertyChanged(nameof(CurrentHint));
            }
        }
    }
}
