using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Dravidor.Core.Tools;
using Dravidor.InteractiveEditor;
using Dravidor.GUI.ViewModels;

namespace GardaTec.Suggestions
{
    /// <summary>
    /// Converts items of TProperties[] := { IEntityWithID, TEntity entity, Brush, Brush } to a brush
    /// </summary>
    /// <remarks>
    /// 1. BorderBrush: if the context is not the same as the entity context - return 4th element of TProperties, otherwise the 3rd
    /// 2. Background and Text: if the entity is not in the same scope as the context - return 4th element of TProperties, otherwise the 3rd
    /// </remarks>
    public class SuggestionItemBrushConverter : IMultiValueConverter
    {
        public object Convert(object[] values, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            if (values is null || values.Count<object>() < 4)
                return null;

            var val = values[0];
            IEntityWithID context;

            if (val is IEntityWithID)
                context = (IEntityWithID)val;
            else
                return null;

            val = values[1];

            SuggestionItemPresenter model;


            if (val is SuggestionItemPresenter)
                model = (SuggestionItemPresenter)val;
            else
                return null;


            var first = values[2] as Brush;
            if (first is null) return null;


            var second = values[3] as Brush;
            if (second is null) return null;

            // Border differs only by entity identity; background and text also switch when the
            // presenter is unlocked externally, even for the same entity.
            var bSameEntity = context.ID == model.SuggestionData.ID;
            var sameScope = bSameEntity && !model.UnlockedExternaly;


            string sTag;
            if (parameter != null)
                sTag = parameter.ToString();
            else
                sTag = "";

            // An unknown or missing parameter yields null, as does any missing or mistyped value
            // among the four.
            switch (sTag)
            {
                case "BorderBrush":
                    return !bSameEntity ? second : first;
                case "Background":
                    return !sameScope ? second : first;
                case "Text":
                    return !sameScope ? second : first;
            }

            return null;
        }

        public object[] ConvertBack(object value, System.Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
