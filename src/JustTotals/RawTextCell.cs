using System.Windows.Forms;

namespace JustTotals
{
    /// <summary>Text cell whose editor shows the stored text as typed, without grid formatting.</summary>
    public sealed class RawTextCell : DataGridViewTextBoxCell
    {
        /// <summary>Sets up the standard text-box editor, then gives it the stored text.</summary>
        /// <param name="rowIndex">rowIndex.</param>
        /// <param name="initialFormattedValue">initialFormattedValue.</param>
        /// <param name="style">style.</param>
        public override void InitializeEditingControl(int rowIndex, object initialFormattedValue, DataGridViewCellStyle style)
        {
            // The base call fills the editor with the formatted value; the next step overwrites
            // that text.
            base.InitializeEditingControl(rowIndex, initialFormattedValue, style);
            // Replace the typed-number display with the stored string.
            if (DataGridView?.EditingControl is TextBox textBox)
            {
                // Shows the stored value exactly as typed, so editing never works on a
                // grid-formatted string. A null value opens an empty editor.
                textBox.Text = Value?.ToString() ?? "";
            }
        }
    }
}
