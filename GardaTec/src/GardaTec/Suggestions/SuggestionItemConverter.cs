/*
 * Turns a context entity, a suggestion item and an optional popup controller into one display
 * value, chosen by the converter parameter. The item must hold SuggestionSpecificInfo for the
 * context's ID, or nothing is produced for any tag. The icon tags also need AccessiblePropInfo to
 * be present and the controller as the third binding value. Display text, font weight and overlay
 * come from the item alone.
 */
using System.Linq;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Dravidor.Core.Tools;
using Dravidor.InteractiveEditor;

namespace GardaTec.Suggestions
{
    /// <summary>
    /// Converts { IEntityWithID, SuggestionItem, popup controller } to an icon, overlay, display text or font weight, depending on the converter parameter
    /// </summary>
    public class SuggestionItemConverter : IMultiValueConverter
    {
        public ImageSource GreenOverlay { get; set; }
        public ImageSource YellowOverlay { get; set; }

        public object Convert(object[] values, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            IEntityWithID context;
            SuggestionItem item;
            SmartSuggestionListPopup.ControllerImpl model;

            if (values is null || values.Count<object>() < 2)
                return null;

            object val = values[0];
            if (val is IEntityWithID)
                context = (IEntityWithID)val;
            else
                return null;

            item = values[1] as SuggestionItem;
            if (item is null)
                return null;

            // The lookup is keyed by the context's ID, so one item can carry different info per
            // context. A missing entry yields null for every tag, DisplayText included.
            val = item.TryGet<SuggestionSpecificInfo>(context.ID);
            if (val is null)
                return null;

            var specificItem = (SuggestionSpecificInfo)val;

            string sTag;
            if (parameter != null)
                sTag = parameter.ToString();
            else
                sTag = "";

            switch (sTag)
            {
                case "Icon":
                    if (specificItem.AccessiblePropInfo.HasValue && values.Count() >= 3)
                    {
                        model = values[2] as SmartSuggestionListPopup.ControllerImpl;
                        if (model != null) return model.IconRules?.LookupRule(specificItem.AccessiblePropInfo.Value.SemanticInfo)?.Image;
                    }

                    break;
                case "AccessKindIcon":
                    if (specificItem.AccessiblePropInfo.HasValue && values.Count() >= 3)
                    {
                        model = values[2] as SmartSuggestionListPopup.ControllerImpl;
                        // Unlike "Icon", this looks up SemanticOrigin rather than the semantic
                        // info, yet it still requires AccessiblePropInfo to be present.
                        if (model != null) return model.IconRules?.LookupRule(specificItem.SemanticOrigin)?.Image;
                    }

                    break;
                case "DisplayText":
                    return item.DisplayText;
                case "FontWeight":
                    return (item.Flags & SuggestionItemFlags.Reserved) != 0
                            ? FontWeights.Bold : FontWeights.Normal;
                case "OverlayIcon":
                    // Injected is checked first, so an item flagged both Injected and RecentAccess
                    // gets the green overlay.
                    if ((item.Flags & SuggestionItemFlags.Injected) != 0)
                        return GreenOverlay;
                    if ((item.Flags & SuggestionItemFlags.RecentAccess) != 0)
                        return YellowOverlay;
                    return null;
            }

            // Reached for an unknown or empty tag, or when an icon tag's conditions are not met.
            return null;
        }

        public object[] ConvertBack(object value, System.Type[] targetType, object parameter, System.Globalization.CultureInfo culture)
        {
            throw new System.NotImplementedException();
        }
    }
}
