/*
 * Wraps stored language model setups, reading each setup value once at construction. SortByLastUse
 * drops hidden setups and orders the rest by most recent use first.
 */
using System.Collections.Generic;
using System.Linq;
using ObroVex.Engine;
using ObroVex.GUI.DialogWindows;
using Dravidor.Core.Tools;
using DravidorDevTools.FileFormats;

namespace ObroVex.GUI.Models
{
    public class ShortlistedModelWrapper : NotifyPropertyChangedImpl
    {
        public readonly ItemHolder<LanguageModelSetup> source;
        public readonly LanguageModelSetup setup;

        /// <summary>
        /// ModelKindHint is cast directly to the icon enum.
        /// </summary>
        public ModelKindIcon Icon => (ModelKindIcon)setup.ModelKindHint;

        public ShortlistedModelWrapper(ItemHolder<LanguageModelSetup> modelRef)
        {
            source = modelRef;
            setup = modelRef.GetValue();
        }
        public override string ToString() => setup.ToString();


        public static ShortlistedModelWrapper[] SortByLastUse(IEnumerable<ItemHolder<LanguageModelSetup>> refs) => refs.Where(x => !x.GetValue().IsHidden).Select(x => new ShortlistedModelWrapper(x)).OrderByDescending(x => x.setup.Statistics.LastUseTime).ToArray();
    }
}
