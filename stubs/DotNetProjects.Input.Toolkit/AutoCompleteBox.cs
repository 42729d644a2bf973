// Stand-in for DotNetProjects.Input.Toolkit: a plain AutoCompleteBox, an editable combo box whose drop-down offers the
// ItemsSource entries that match the typed text by FilterMode.
using System.Globalization;
using System.Windows.Controls.Primitives;

namespace System.Windows.Controls
{
    /// <summary>
    /// The real enum has further modes, such as case-sensitive and ordinal ones. Only these three
    /// exist here.
    /// </summary>
    public enum AutoCompleteFilterMode
    {
        None,
        StartsWith,
        Contains
    }

    public class AutoCompleteBox : ComboBox
    {
        public AutoCompleteBox()
        {
            IsEditable = true;
            IsTextSearchEnabled = false;
            FilterMode = AutoCompleteFilterMode.StartsWith;
            AddHandler(TextBoxBase.TextChangedEvent, new TextChangedEventHandler(OnTextChanged));
        }

        public AutoCompleteFilterMode FilterMode { get; set; }

        private void OnTextChanged(object sender, TextChangedEventArgs e)
        {
            string text = Text ?? "";
            CompareInfo compare = CultureInfo.CurrentCulture.CompareInfo;
            Items.Filter = item =>
                FilterMode == AutoCompleteFilterMode.None
                || (FilterMode == AutoCompleteFilterMode.Contains && compare.IndexOf(item.ToString(), text, CompareOptions.IgnoreCase) >= 0)
                || (FilterMode == AutoCompleteFilterMode.StartsWith && compare.IsPrefix(item.ToString(), text, CompareOptions.IgnoreCase));
            IsDropDownOpen = IsKeyboardFocusWithin && text.Length > 0 && !Items.IsEmpty;
        }
    }
}
