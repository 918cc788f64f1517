namespace JustTotals;

using System.Windows.Forms;

/// <summary>
/// Reads and writes the Windows clipboard.
/// </summary>
public sealed class NativeCellClipboard : ICellClipboard
{
    public IDataObject? Read()
    {
        return Clipboard.GetDataObject();
    }

    public void Write(DataObject data)
    {
        // Data outlives the app; retries three times, 100 ms apart, if locked.
        Clipboard.SetDataObject(data, copy: true, 3, 100);
    }
}
