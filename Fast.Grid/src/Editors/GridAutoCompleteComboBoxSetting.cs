/*
 * Wildcard autocomplete settings for grid combo boxes, which suggest with no delay and with no cap
 * on the number of suggestions.
 */
using System;
using Fast.Wpf;

namespace Fast.Grid.Editors
{
    internal sealed class GridAutoCompleteComboBoxSetting : WildcardAutoCompleteComboBoxSetting
    {
        public GridAutoCompleteComboBoxSetting(Func<System.Collections.IEnumerable> items) : base(items) { }

        public override TimeSpan Delay => TimeSpan.Zero;

        public override int MaxSuggestionCount => int.MaxValue;
    }
}
