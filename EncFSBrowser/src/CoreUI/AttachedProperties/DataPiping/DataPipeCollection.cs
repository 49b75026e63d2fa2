/*
 * A freezable collection type whose items are DataPipe objects; it adds no members of its own.
 */
using System.Windows;

namespace EncFSBrowser.CoreUI.AttachedProperties.DataPiping
{
    public class DataPipeCollection : FreezableCollection<DataPipe>
    {
    }
}
